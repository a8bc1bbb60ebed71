/*
 * Serializable named stage position with floor, side, lock and enabled flags; default layouts use
 * side -1 for left, 1 for right and 0 for centre.
 */
using System;
using UnityEngine;

namespace ZombieDefense
{
    [Serializable]
    public sealed class StagePointData
    {
        public string id;
        public Vector2 position;
        public int side;
        public bool locked;
        public int floorNumber = 1;
        public bool enabled = true;
    }
}
