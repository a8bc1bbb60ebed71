/*
 * Static table of recruitable NPCs with shared costs, looked up by string id; the dictionary is
 * built once from the array, and Get never returns null.
 */
using System.Collections.Generic;

namespace ZombieDefense
{
    public static class NpcCatalog
    {
        public const int DedicatedWeaponCost = 500;
        public const int ActivationCost = 500;

        public const string Emily = "emily";
        public const string Marcus = "marcus";
        public const string Sophia = "sophia";
        public const string Daniel = "daniel";

        private static readonly NpcData[] Npcs =
        {
            new NpcData { Id = Emily, DisplayName = "エミリー", UnlockAfterDay = 5, WeaponId = "sniper", PreferredFloor = 1 },
            new NpcData { Id = Marcus, DisplayName = "マーカス", UnlockAfterDay = 10, WeaponId = "shotgun", PreferredFloor = 1 },
            new NpcData { Id = Sophia, DisplayName = "ソフィア", UnlockAfterDay = 15, WeaponId = "assault", PreferredFloor = 2 },
            new NpcData { Id = Daniel, DisplayName = "ダニエル", UnlockAfterDay = 20, WeaponId = "smg", PreferredFloor = 3 }
        };

        /// <summary>
        /// Declared after Npcs so that the array exists when BuildLookup runs; a repeated id keeps
        /// the later entry.
        /// </summary>
        private static readonly Dictionary<string, NpcData> ById = BuildLookup();

        /// <summary>
        /// Hands out the array itself, typed as a read-only list.
        /// </summary>
        public static IReadOnlyList<NpcData> All => Npcs;

        public static NpcData Get(string id)
        {
            // Null, empty or unknown ids all return the first table entry.
            return !string.IsNullOrEmpty(id) && ById.TryGetValue(id, out NpcData data) ? data : Npcs[0];
        }

        private static Dictionary<string, NpcData> BuildLookup()
        {
            var lookup = new Dictionary<string, NpcData>();
            foreach (NpcData npc in Npcs) lookup[npc.Id] = npc;
            return lookup;
        }
    }
}
