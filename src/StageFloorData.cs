/*
 * Serializable per-floor record in a stage layout: its number, horizontal range, height, and which
 * kinds of characters may use it.
 */
using System;

namespace ZombieDefense
{
    [Serializable]
    public sealed class StageFloorData
    {
        public string floorId;
        public int floorNumber;
        public float minX;
        public float maxX;
        public float y;
        public bool playerWalkable = true;
        public bool enemyWalkable = true;
        public bool npcPlaceable = true;
    }
}
