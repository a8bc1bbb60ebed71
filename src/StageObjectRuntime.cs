/*
 * Tags a spawned stage object with the layout record it came from; Id is empty until Initialize
 * stores that record by reference.
 */
using UnityEngine;

namespace ZombieDefense
{
    public sealed class StageObjectRuntime : MonoBehaviour
    {
        public StageObjectData Data { get; private set; }

        public string Id => Data == null ? string.Empty : Data.id;

        public void Initialize(StageObjectData data)
        {
            Data = data;
        }
    }
}
