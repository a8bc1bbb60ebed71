/*
 * Serializable link between two floors, with start and exit positions and flags for which
 * characters may use it; by default it leads from floor 1 to floor 2.
 */
using System;
using UnityEngine;

namespace ZombieDefense
{
    [Serializable]
    public sealed class StageTransitionData
    {
        public string id;
        public Vector2 fromPosition;
        public Vector2 toPosition;
        public bool npcAllowed;
        public bool locked;
        public int fromFloor = 1;
        public int toFloor = 2;
        public bool playerAllowed = true;
        public bool zombieAllowed = true;
    }
}
