/*
 * Holds the fixed table of special weapon upgrades, two for each of nine weapons, and answers
 * lookups on it. Get finds an entry by its id through a dictionary built once from the table.
 * GetForWeapon scans the table for every entry of one weapon and keeps table order. Both return
 * the shared entry objects rather than copies.
 */
using System.Collections.Generic;

namespace ZombieDefense
{
    public static class SpecialUpgradeCatalog
    {
        public const string None = "";
        public const string HandgunDual = "handgun_dual";
        public const string HandgunHeadHunter = "handgun_head_hunter";
        public const string SmgDrum = "smg_drum";
        public const string SmgSuppressive = "smg_suppressive";
        public const string ShotgunSlug = "shotgun_slug";
        public const string ShotgunDragon = "shotgun_dragon";
        public const string AssaultDmr = "assault_dmr";
        public const string AssaultTactical = "assault_tactical";
        public const string RevolverFanning = "revolver_fanning";
        public const string RevolverMagnum = "revolver_magnum";
        public const string ContenderElephant = "contender_elephant";
        public const string ContenderDoubleBarrel = "contender_double_barrel";
        public const string LeverCowboy = "lever_cowboy";
        public const string LeverDoubleShot = "lever_double_shot";
        public const string SniperAntiMaterial = "sniper_anti_material";
        public const string SniperPiercing = "sniper_piercing";
        public const string LmgBelt = "lmg_belt";
        public const string LmgOverdrive = "lmg_overdrive";

        /// <summary>
        /// Each WeaponId must equal the Id that WeaponCatalog.Get reports for that weapon, or
        /// GetForWeapon will not list the entry. Only the contender elephant entry has a
        /// Description; the rest leave it null.
        /// </summary>
        private static readonly SpecialUpgradeData[] Specials =
        {
            new SpecialUpgradeData { Id = HandgunDual, WeaponId = "handgun", DisplayName = "二丁拳銃", Cost = 5000 },
            new SpecialUpgradeData { Id = HandgunHeadHunter, WeaponId = "handgun", DisplayName = "ヘッドハンター", Cost = 5000 },
            new SpecialUpgradeData { Id = SmgDrum, WeaponId = "smg", DisplayName = "ドラムマガジン", Cost = 6000 },
            new SpecialUpgradeData { Id = SmgSuppressive, WeaponId = "smg", DisplayName = "制圧射撃", Cost = 6000 },
            new SpecialUpgradeData { Id = ShotgunSlug, WeaponId = "shotgun", DisplayName = "スラッグ弾", Cost = 6000 },
            new SpecialUpgradeData { Id = ShotgunDragon, WeaponId = "shotgun", DisplayName = "ドラゴンブレス", Cost = 6000 },
            new SpecialUpgradeData { Id = AssaultDmr, WeaponId = "assault", DisplayName = "マークスマン仕様", Cost = 7000 },
            new SpecialUpgradeData { Id = AssaultTactical, WeaponId = "assault", DisplayName = "タクティカル仕様", Cost = 7000 },
            new SpecialUpgradeData { Id = RevolverFanning, WeaponId = "revolver", DisplayName = "ファニング", Cost = 6000 },
            new SpecialUpgradeData { Id = RevolverMagnum, WeaponId = "revolver", DisplayName = "マグナム弾", Cost = 6000 },
            new SpecialUpgradeData { Id = ContenderElephant, WeaponId = "contender", DisplayName = "エレファント弾", Description = "高威力・高貫通弾・威力1120固定・貫通値10・貫通後も威力維持・リロード1.1", Cost = 4000 },
            new SpecialUpgradeData { Id = ContenderDoubleBarrel, WeaponId = "contender", DisplayName = "ダブルバレル", Cost = 4000 },
            new SpecialUpgradeData { Id = LeverCowboy, WeaponId = "lever_action", DisplayName = "カウボーイ仕様", Cost = 6500 },
            new SpecialUpgradeData { Id = LeverDoubleShot, WeaponId = "lever_action", DisplayName = "ダブルショット", Cost = 6500 },
            new SpecialUpgradeData { Id = SniperAntiMaterial, WeaponId = "sniper", DisplayName = "対物ライフル", Cost = 7500 },
            new SpecialUpgradeData { Id = SniperPiercing, WeaponId = "sniper", DisplayName = "徹甲弾", Cost = 7500 },
            new SpecialUpgradeData { Id = LmgBelt, WeaponId = "lmg", DisplayName = "大容量ベルト", Cost = 8000 },
            new SpecialUpgradeData { Id = LmgOverdrive, WeaponId = "lmg", DisplayName = "オーバードライブ", Cost = 8000 },
        };

        /// <summary>
        /// Static initializers run in textual order, so this must stay below Specials. Placed above
        /// it, BuildLookup would iterate a null array.
        /// </summary>
        private static readonly Dictionary<string, SpecialUpgradeData> ById = BuildLookup();

        public static SpecialUpgradeData[] GetForWeapon(string weaponId)
        {
            // Matching uses the Id of whatever WeaponCatalog.Get returns, not the raw argument. If
            // that Id is "smg", the result holds the drum and suppressive entries, in that order.
            weaponId = WeaponCatalog.Get(weaponId).Id;
            var result = new List<SpecialUpgradeData>();
            foreach (SpecialUpgradeData definition in Specials)
            {
                if (definition.WeaponId == weaponId)
                    result.Add(definition);
            }
            // A weapon with no entries gets an empty array, not null.
            return result.ToArray();
        }

        public static SpecialUpgradeData Get(string id)
        {
            // Null or empty ids, and ids not in the table, return null.
            return !string.IsNullOrEmpty(id) && ById.TryGetValue(id, out SpecialUpgradeData definition) ? definition : null;
        }

        private static Dictionary<string, SpecialUpgradeData> BuildLookup()
        {
            var result = new Dictionary<string, SpecialUpgradeData>();
            foreach (SpecialUpgradeData definition in Specials)
            {
                // The indexer lets a duplicate Id replace the earlier entry, where Add would
                // throw.
                result[definition.Id] = definition;
            }
            return result;
        }
    }

    /// <summary>
    /// Plain data for one upgrade. Every caller that gets an entry shares the same object, so
    /// changing its fields changes the catalog.
    /// </summary>
    public sealed class SpecialUpgradeData
    {
        public string Id;
        public string WeaponId;
        public string DisplayName;
        public string Description;
        public int Cost;
    }
}
