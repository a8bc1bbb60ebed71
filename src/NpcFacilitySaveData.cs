/*
 * Serializable record pairing a facility type with its saved level.
 */
using System;

namespace ZombieDefense
{
    [Serializable]
    public sealed class NpcFacilitySaveData
    {
        public NpcFacilityType facilityType;
        public int level;
    }
}
