/*
 * ScriptableObject table that maps ranges of game days to stage prefabs, loaded from a fixed
 * Resources path by LoadDefault. Each Entry holds an inclusive day range, a prefab reference, a
 * stage id and display name, and a validation profile. TryGetEntry scans entries in array order
 * and returns the first non-null entry whose range contains the day, so where ranges overlap the
 * earlier entry wins. GetPrefab is a shortcut over TryGetEntry that yields null when no entry
 * matches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    /// <summary>
    /// Assets/Resources/StagePrefabs/DefaultStagePrefabCatalog.asset へ手動登録する
    /// ステージPrefab参照表。
    /// </summary>
    [CreateAssetMenu(
        fileName = "StagePrefabCatalog",
        menuName = "Zombie Defense/Stage Prefab Catalog")]
    public sealed class StagePrefabCatalog : ScriptableObject
    {
        /// <summary>
        /// 1つのゲーム日からステージPrefabへの対応。
        /// 開始日/最終日で範囲を判定する。
        /// </summary>
        [Serializable]
        public sealed class Entry
        {
            [SerializeField] private string stageId = "stage_1";
            [SerializeField] private string displayName = "Stage 1";
            public int firstDay = 1;
            public int lastDay = 5;
            public GameObject prefab;

            /// <summary>
            /// Prefabごとの検証契約。
            /// </summary>
            [SerializeField] private StagePrefabValidationProfile validationProfile;

            public string StageId => stageId;
            public string DisplayName => displayName;
            public StagePrefabValidationProfile ValidationProfile => validationProfile;

            /// <summary>
            /// Both bounds are inclusive. With the defaults 1 and 5, days 1 through 5 match and day
            /// 6 does not. If lastDay is below firstDay, no day matches.
            /// </summary>
            public bool ContainsDay(int day) => day >= firstDay && day <= lastDay;
        }

        [SerializeField] private Entry[] entries;

        /// <summary>
        /// Never returns null: an unassigned array reads as an empty list.
        /// </summary>
        public IReadOnlyList<Entry> Entries => entries ?? Array.Empty<Entry>();

        public bool TryGetEntry(int day, out Entry result)
        {
            if (entries != null)
            {
                foreach (Entry entry in entries)
                {
                    if (entry != null && entry.ContainsDay(day))
                    {
                        result = entry;
                        return true;
                    }
                }
            }
            result = null;
            return false;
        }

        public GameObject GetPrefab(int day)
        {
            return TryGetEntry(day, out Entry entry) ? entry.prefab : null;
        }

        public static StagePrefabCatalog LoadDefault()
        {
            return Resources.Load<StagePrefabCatalog>(
                "StagePrefabs/DefaultStagePrefabCatalog");
        }
    }
}
