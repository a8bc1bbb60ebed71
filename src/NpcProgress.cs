/*
 * Tracks one NPC's encounter, join and weapon flags and derives a single state from them,
 * alongside plain serializable records for saving progress and activation. Joining implies an
 * encounter: MarkJoined sets both flags, and Restore forces encountered whenever joined is true.
 * As a result the state never shows joined without encounter.
 */
using System;

namespace ZombieDefense
{
    public sealed class NpcProgress
    {
        public bool Encountered { get; private set; }
        public bool WeaponAcquired { get; private set; }
        public bool Joined { get; private set; }
        public bool CanParticipate => Joined && WeaponAcquired;
        public NpcProgressState State
        {
            get
            {
                if (!Encountered) return NpcProgressState.Unencountered;
                if (!Joined) return NpcProgressState.Encountered;
                // A weapon without joining still reports Encountered; only joined plus weapon is
                // BattleReady.
                return WeaponAcquired ? NpcProgressState.BattleReady : NpcProgressState.JoinedWithoutWeapon;
            }
        }

        public void MarkEncountered() => Encountered = true;
        public void MarkJoined()
        {
            Encountered = true;
            Joined = true;
        }
        public void MarkWeaponAcquired() => WeaponAcquired = true;
        /// <summary>
        /// Unlike the Mark methods, this can clear flags as well as set them.
        /// </summary>
        public void Restore(bool encountered, bool weaponAcquired, bool joined)
        {
            Joined = joined;
            Encountered = encountered || joined;
            WeaponAcquired = weaponAcquired;
        }
    }

    [Serializable]
    public sealed class NpcProgressSaveData
    {
        public string npcId;
        public bool encountered;
        public bool weaponAcquired;
        public bool joined;
    }

    [Serializable]
    public sealed class NpcActivationSaveData
    {
        public string npcId;
        public bool activated;
    }

    /// <summary>How far an NPC has progressed, derived from NpcProgress.</summary>
    public enum NpcProgressState
    {
        Unencountered,
        Encountered,
        JoinedWithoutWeapon,
        BattleReady
    }
}
