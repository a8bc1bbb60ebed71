/*
 * Serializable layout of one stage: floors, player spawn, enemy spawns, NPC slots, barrier points,
 * the communication equipment point, floor transitions and placed objects. Its lookup helpers
 * search the lists in order.
 */
using System;
using System.Collections.Generic;

namespace ZombieDefense
{
    [Serializable]
    public sealed class StageLayoutData
    {
        public string stageId;
        public string displayName;
        public int floorCount = 1;
        public List<StageFloorData> floors = new List<StageFloorData>();
        public StagePointData playerSpawn = new StagePointData { id = "PlayerSpawn", floorNumber = 1 };
        public List<StagePointData> enemySpawns = new List<StagePointData>();
        public List<StagePointData> npcSlots = new List<StagePointData>();
        public List<StagePointData> barrierPoints = new List<StagePointData>();
        public StagePointData communicationEquipment = new StagePointData { id = "CommunicationEquipment", floorNumber = 1 };
        public List<StageTransitionData> transitions = new List<StageTransitionData>();
        public List<StageObjectData> objects = new List<StageObjectData>();

        /// <summary>
        /// Returns the first floor with that number, or null when none matches.
        /// </summary>
        public StageFloorData GetFloor(int floorNumber)
        {
            foreach (StageFloorData floor in floors)
            {
                if (floor.floorNumber == floorNumber)
                {
                    return floor;
                }
            }

            return null;
        }

        /// <summary>
        /// Prefers an enabled spawn on the given side and floor, then any enabled spawn on that
        /// side on any floor, and returns null otherwise. For example, side 1 on floor 2 with only
        /// a floor-1 right spawn enabled returns that spawn.
        /// </summary>
        public StagePointData GetEnemySpawn(int side, int floorNumber)
        {
            foreach (StagePointData spawn in enemySpawns)
            {
                if (spawn.enabled && spawn.side == side && spawn.floorNumber == floorNumber)
                {
                    return spawn;
                }
            }

            foreach (StagePointData spawn in enemySpawns)
            {
                if (spawn.enabled && spawn.side == side)
                {
                    return spawn;
                }
            }

            return null;
        }

        /// <summary>
        /// index counts only enabled slots on preferredFloor, with no fallback to other floors. In
        /// the default layout, index 1 on floor 2 returns NPCSlot_Floor2_Right, and an index past
        /// the matches returns null.
        /// </summary>
        public StagePointData GetNpcSlot(int index, int preferredFloor)
        {
            int matchIndex = 0;
            foreach (StagePointData slot in npcSlots)
            {
                if (slot.enabled && slot.floorNumber == preferredFloor)
                {
                    if (matchIndex == index)
                    {
                        return slot;
                    }

                    matchIndex++;
                }
            }

            return null;
        }
    }
}
