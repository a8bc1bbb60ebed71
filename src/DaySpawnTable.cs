/*
 * Turns a day number and an enemy multiplier into the enemies to spawn. A fixed table holds one
 * DaySpawnData row per day, with a count for each of six enemy types. Get picks a row and clamps
 * the day into the table. BuildScaledCounts scales each count by the multiplier and uses a
 * largest-remainder pass, so the scaled counts add up to the rounded scaled total. BuildSpawnList
 * expands those counts into one entry per enemy and shuffles them, while BuildSummary prints the
 * same counts as text; both rely on EnemyTypes to fix the index of each type.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    public sealed class DaySpawnData
    {
        public readonly int Day;
        public readonly int Normal;
        public readonly int Fast;
        public readonly int Tank;
        public readonly int Burster;
        public readonly int EnhancedNormal;
        public readonly int Mutant;

        /// <summary>
        /// Sum of all six per-type counts; BuildScaledCounts treats zero or less as a day with
        /// nothing to spawn.
        /// </summary>
        public int Total
        {
            get
            {
                return Normal + Fast + Tank + Burster + EnhancedNormal + Mutant;
            }
        }

        public DaySpawnData(int day, int normal, int fast, int tank, int burster, int enhancedNormal, int mutant)
        {
            Day = day;
            Normal = normal;
            Fast = fast;
            Tank = tank;
            Burster = burster;
            EnhancedNormal = enhancedNormal;
            Mutant = mutant;
        }

        /// <summary>
        /// Maps an enemy type to this row's count. Any type not listed in the switch gets 0, so it
        /// is never spawned and never given an extra unit from rounding.
        /// </summary>
        public int GetCount(EnemyType type)
        {
            switch (type)
            {
                case EnemyType.Normal:
                    return Normal;
                case EnemyType.Fast:
                    return Fast;
                case EnemyType.Tank:
                    return Tank;
                case EnemyType.Burster:
                    return Burster;
                case EnemyType.EnhancedNormal:
                    return EnhancedNormal;
                case EnemyType.Mutant:
                    return Mutant;
                default:
                    return 0;
            }
        }
    }

    public static class DaySpawnTable
    {
        /// <summary>
        /// Fixes the index order of the counts array used by BuildScaledCounts and BuildSpawnList,
        /// and of the N F T B E M labels in BuildSummary. Reordering it changes which count each
        /// label shows.
        /// </summary>
        private static readonly EnemyType[] EnemyTypes = new EnemyType[]
        {
            EnemyType.Normal,
            EnemyType.Fast,
            EnemyType.Tank,
            EnemyType.Burster,
            EnemyType.EnhancedNormal,
            EnemyType.Mutant
        };

        /// <summary>
        /// Rows must stay in day order starting at day 1, because Get finds a row by its position
        /// (day minus 1), not by its Day field.
        /// </summary>
        private static readonly DaySpawnData[] Table = new DaySpawnData[]
        {
            new DaySpawnData(1, 8, 0, 0, 0, 0, 0),
            new DaySpawnData(2, 12, 0, 0, 0, 0, 0),
            new DaySpawnData(3, 18, 0, 0, 0, 0, 0),
            new DaySpawnData(4, 25, 0, 0, 0, 0, 0),
            new DaySpawnData(5, 35, 0, 0, 0, 0, 0),
            new DaySpawnData(6, 50, 10, 0, 0, 0, 0),
            new DaySpawnData(7, 60, 15, 0, 0, 0, 0),
            new DaySpawnData(8, 70, 20, 0, 0, 0, 0),
            new DaySpawnData(9, 80, 25, 0, 0, 0, 0),
            new DaySpawnData(10, 90, 30, 0, 0, 0, 0),
            new DaySpawnData(11, 90, 20, 5, 0, 0, 0),
            new DaySpawnData(12, 100, 20, 10, 0, 0, 0),
            new DaySpawnData(13, 110, 25, 10, 0, 0, 0),
            new DaySpawnData(14, 120, 25, 15, 0, 0, 0),
            new DaySpawnData(15, 110, 25, 15, 0, 20, 0),
            new DaySpawnData(16, 90, 25, 15, 5, 40, 0),
            new DaySpawnData(17, 80, 25, 20, 10, 60, 0),
            new DaySpawnData(18, 70, 30, 20, 10, 80, 0),
            new DaySpawnData(19, 60, 30, 20, 15, 100, 0),
            new DaySpawnData(20, 50, 30, 25, 15, 120, 0),
            new DaySpawnData(21, 40, 30, 20, 15, 140, 5),
            new DaySpawnData(22, 30, 30, 20, 15, 160, 10),
            new DaySpawnData(23, 20, 35, 20, 20, 180, 10),
            new DaySpawnData(24, 10, 35, 25, 20, 200, 15),
            new DaySpawnData(25, 0, 40, 25, 20, 220, 15)
        };

        public static DaySpawnData Get(int day)
        {
            // Days below 1 fall back to the first row, and days past the last row reuse the last
            // row; for example, day 0 reads day 1 and day 40 reads day 25.
            int index = Mathf.Clamp(day, 1, Table.Length) - 1;
            return Table[index];
        }

        /// <summary>
        /// A multiplier of 0 or less gives an empty list, and the order of the list is random on
        /// each call.
        /// </summary>
        public static List<EnemyType> BuildSpawnList(int day, float multiplier)
        {
            DaySpawnData data = Get(day);
            List<EnemyType> spawnList = new List<EnemyType>();
            int[] counts = BuildScaledCounts(data, multiplier);

            for (int i = 0; i < EnemyTypes.Length; i++)
            {
                AddEnemies(spawnList, EnemyTypes[i], counts[i]);
            }

            Shuffle(spawnList);
            return spawnList;
        }

        /// <summary>
        /// Uses the same deterministic scaled counts as BuildSpawnList, so for the same day and
        /// multiplier the numbers match what the list contains.
        /// </summary>
        public static string BuildSummary(int day, float multiplier)
        {
            int[] counts = BuildScaledCounts(Get(day), multiplier);

            return "N:" + counts[0] + " "
                + "F:" + counts[1] + " "
                + "T:" + counts[2] + " "
                + "B:" + counts[3] + " "
                + "E:" + counts[4] + " "
                + "M:" + counts[5];
        }

        private static void AddEnemies(List<EnemyType> list, EnemyType type, int count)
        {
            for (int i = 0; i < count; i++)
            {
                list.Add(type);
            }
        }

        /// <summary>
        /// Each count is scaled and floored, and the units lost to flooring then go one at a time
        /// to the type with the biggest fractional part, until the sum reaches the rounded scaled
        /// total. Example: day 14 (120, 25, 15) with multiplier 0.5 gives target 80. The floors 60,
        /// 12 and 7 make 79, and Fast and Tank both have 0.5 left over. Fast wins the tie because
        /// its base count is larger, so the result is 60, 13, 7.
        /// </summary>
        private static int[] BuildScaledCounts(DaySpawnData data, float multiplier)
        {
            int[] counts = new int[EnemyTypes.Length];
            float[] fractions = new float[EnemyTypes.Length];
            // Negative multipliers are treated as 0, which returns all zeros just below.
            float safeMultiplier = Mathf.Max(0f, multiplier);

            if (data.Total <= 0 || safeMultiplier <= 0f)
            {
                return counts;
            }

            // Mathf.RoundToInt sends an exact .5 to the even integer, so a scaled total of 172.5
            // targets 172.
            int targetTotal = Mathf.RoundToInt(data.Total * safeMultiplier);
            int assigned = 0;

            for (int i = 0; i < EnemyTypes.Length; i++)
            {
                float scaled = data.GetCount(EnemyTypes[i]) * safeMultiplier;
                counts[i] = Mathf.FloorToInt(scaled);
                fractions[i] = scaled - counts[i];
                assigned += counts[i];
            }

            while (assigned < targetTotal)
            {
                int bestIndex = FindLargestRemainderIndex(data, fractions);
                counts[bestIndex]++;
                // Zeroing the fraction stops the same type from taking a second extra unit while
                // other types still have a remainder.
                fractions[bestIndex] = 0f;
                assigned++;
            }

            return counts;
        }

        /// <summary>
        /// Skips types whose base count is 0, so an enemy absent from the day never appears through
        /// rounding. A tie within Mathf.Approximately goes to the type with the larger base count.
        /// The -1 starting values let the first eligible type win even when its fraction is 0.
        /// </summary>
        private static int FindLargestRemainderIndex(DaySpawnData data, float[] fractions)
        {
            int bestIndex = 0;
            float bestFraction = -1f;
            int bestCount = -1;

            for (int i = 0; i < EnemyTypes.Length; i++)
            {
                int count = data.GetCount(EnemyTypes[i]);
                if (count <= 0)
                {
                    continue;
                }

                if (fractions[i] > bestFraction || (Mathf.Approximately(fractions[i], bestFraction) && count > bestCount))
                {
                    bestIndex = i;
                    bestFraction = fractions[i];
                    bestCount = count;
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// In-place Fisher–Yates shuffle. Random.Range with int bounds excludes the upper bound, so
        /// passing i + 1 lets an element stay where it is.
        /// </summary>
        private static void Shuffle(List<EnemyType> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int swapIndex = UnityEngine.Random.Range(0, i + 1);
                EnemyType temp = list[i];
                list[i] = list[swapIndex];
                list[swapIndex] = temp;
            }
        }
    }
}
