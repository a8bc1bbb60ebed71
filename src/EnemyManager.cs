/*
 * Runs one day of enemy spawning and tracks living enemies until the day is cleared. BeginDay
 * resets state, fills a spawn queue and wave boundaries, and starts a coroutine that spawns
 * batches with a pause after each batch and a longer pause at each wave boundary. Enemies report
 * back through the Notify methods, which lower AliveCount, grant tokens and check for all-clear.
 * The day completes once, when the queue is drained and no enemy is alive.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    public sealed class EnemyManager : MonoBehaviour
    {
        /// <summary>
        /// Types for the whole day, read forward by spawnIndex rather than removed, so
        /// RemainingToSpawn is Count minus spawnIndex.
        /// </summary>
        private readonly List<EnemyType> spawnQueue = new List<EnemyType>();
        private readonly List<Enemy> aliveEnemies = new List<Enemy>();
        private Coroutine spawnRoutine;
        private Transform activeParent;
        private bool dayActive;
        private int spawnIndex;
        private int activeDay;
        /// <summary>
        /// Strictly increasing queue positions at which a wave ends; empty means batches never get
        /// the wave pause.
        /// </summary>
        private int[] waveBoundaries = System.Array.Empty<int>();
        private int nextWaveBoundaryIndex;

        public int AliveCount { get; private set; }
        public int KillRewardTokens { get; private set; }
        public int RemainingToSpawn => Mathf.Max(0, spawnQueue.Count - spawnIndex);
        public int TotalRemaining => AliveCount + RemainingToSpawn;
        public string CurrentSpawnSummary { get; private set; } = string.Empty;
        public IReadOnlyList<Enemy> AliveEnemies => aliveEnemies;

        public void BeginDay(int day, Transform parent)
        {
            // Stops any running coroutine and empties the old queue first; without it AddRange
            // would append to the previous day's leftovers.
            StopDay();
            activeParent = parent;
            activeDay = day;
            dayActive = true;
            AliveCount = 0;
            KillRewardTokens = 0;
            spawnIndex = 0;
            aliveEnemies.Clear();

            // Both the spawn list and the summary receive the same value.
            float enemyCountMultiplier = GameManager.Instance.GetCurrentEnemyCountMultiplier();

            spawnQueue.AddRange(DaySpawnTable.BuildSpawnList(day, enemyCountMultiplier));
            waveBoundaries = BuildWaveBoundaries(day, spawnQueue.Count);
            nextWaveBoundaryIndex = 0;
            CurrentSpawnSummary = DaySpawnTable.BuildSummary(day, enemyCountMultiplier);
            spawnRoutine = StartCoroutine(SpawnEnemies());
        }

        public void StopDay()
        {
            // Clearing dayActive first turns later Notify calls from enemies still in the scene
            // into no-ops, so they grant no tokens and cannot complete the day.
            dayActive = false;
            AliveCount = 0;
            KillRewardTokens = 0;
            spawnIndex = 0;
            spawnQueue.Clear();
            waveBoundaries = System.Array.Empty<int>();
            nextWaveBoundaryIndex = 0;
            aliveEnemies.Clear();
            CurrentSpawnSummary = string.Empty;

            if (spawnRoutine != null)
            {
                StopCoroutine(spawnRoutine);
                spawnRoutine = null;
            }
        }

        public void NotifyEnemyKilled(Enemy enemy)
        {
            NotifyEnemyRemoved(enemy, true);
        }

        /// <summary>
        /// Grants the reward only; the enemy stays counted as alive until NotifyEnemyRemoved runs
        /// for it.
        /// </summary>
        public void NotifyEnemyDefeated(Enemy enemy)
        {
            if (!dayActive || enemy == null)
                return;

            GrantKillReward(enemy);
        }

        public void NotifyEnemyRemoved(Enemy enemy, bool grantReward)
        {
            if (!dayActive)
                return;

            AliveCount = Mathf.Max(0, AliveCount - 1);
            aliveEnemies.Remove(enemy);

            if (grantReward)
                GrantKillReward(enemy);

            CheckAllClear();
        }

        private void GrantKillReward(Enemy enemy)
        {
            if (enemy == null)
                return;

            KillRewardTokens += enemy.TokenReward;
            GameManager.Instance.AddTokens(enemy.TokenReward);
        }

        /// <summary>
        /// Each pass spawns one batch sized by the active spawn points (1 with no stage), capped by
        /// what remains and by the next wave boundary. For example, 10 queued enemies on day 1 give
        /// boundaries [5]; with 3 spawn points this yields batches of 3 and 2, then the wave pause,
        /// then 3 and 2.
        /// </summary>
        private IEnumerator SpawnEnemies()
        {
            while (RemainingToSpawn > 0 && dayActive)
            {
                StageRuntime stage = StageRuntime.Active;
                int spawnCount = Mathf.Min(
                    stage != null ? stage.GetActiveEnemySpawnPointCount() : 1,
                    RemainingToSpawn);
                if (nextWaveBoundaryIndex < waveBoundaries.Length)
                    spawnCount = Mathf.Min(spawnCount, waveBoundaries[nextWaveBoundaryIndex] - spawnIndex);
                // The pause after the batch is chosen by its first type only.
                EnemyType plannedType = spawnQueue[spawnIndex];
                int shopCount = 0;
                int factoryCount = 0;

                for (int i = 0; i < spawnCount; i++)
                {
                    EnemyType type = spawnQueue[spawnIndex++];
                    int side = GetSpawnSide();
                    // Counted separately per side, so the batch's enemies on one side get distinct
                    // slot indices 0, 1, 2.
                    int sideIndex = side < 0 ? shopCount++ : factoryCount++;
                    Vector2 spawnPosition = stage != null
                        ? stage.GetEnemySpawnPosition(side, sideIndex)
                        : new Vector2(
                            side < 0 ? -9.5f : 9.5f,
                            BarrierManager.GetFloorY(1) - 0.32f);
                    Enemy enemy = Enemy.Create(
                        activeParent,
                        type,
                        spawnPosition,
                        side);
                    aliveEnemies.Add(enemy);
                    AliveCount++;
                }

                if (RemainingToSpawn > 0)
                {
                    // Reaching the boundary uses the wave pause in place of the spawn interval and
                    // moves on to the next boundary.
                    if (nextWaveBoundaryIndex < waveBoundaries.Length &&
                        spawnIndex >= waveBoundaries[nextWaveBoundaryIndex])
                    {
                        nextWaveBoundaryIndex++;
                        yield return new WaitForSeconds(GetWavePause(activeDay));
                    }
                    else
                    {
                        yield return new WaitForSeconds(GetSpawnInterval(activeDay, plannedType));
                    }
                }
            }

            // Clears the handle so StopDay does not stop a finished coroutine. When the queue
            // starts empty this is the only all-clear check, so a zero-enemy day completes at
            // once.
            spawnRoutine = null;
            CheckAllClear();
        }

        /// <summary>
        /// Days 1 to 5 use a fixed interval for every type; any other day, including 0 or below,
        /// takes the per-type default branch.
        /// </summary>
        private static float GetSpawnInterval(int day, EnemyType type)
        {
            switch (day)
            {
                case 1: return 1f;
                case 2: return 0.9f;
                case 3: return 0.8f;
                case 4: return 0.7f;
                case 5: return 0.55f;
                default:
                    if (type == EnemyType.Fast)
                        return 0.14f;
                    return type == EnemyType.Burster || type == EnemyType.Mutant ? 0.22f : 0.16f;
            }
        }

        /// <summary>
        /// Splits totalCount by cumulative weights; the last weight gets no boundary because the
        /// queue end closes the final wave. For example, day 5 with 70 enemies gives
        /// round(70*10/35)=20 and round(70*20/35)=40, so the waves hold 20, 20 and 30. The clamp
        /// keeps the first and last waves non-empty, and the increasing check drops values that
        /// collapse: day 2 with 2 enemies yields 1 twice, so only [1] is kept.
        /// </summary>
        private static int[] BuildWaveBoundaries(int day, int totalCount)
        {
            int[] weights;
            switch (day)
            {
                case 1:
                    weights = new[] { 4, 4 };
                    break;
                case 2:
                    weights = new[] { 4, 4, 4 };
                    break;
                case 3:
                    weights = new[] { 6, 6, 6 };
                    break;
                case 4:
                    weights = new[] { 8, 8, 9 };
                    break;
                case 5:
                    weights = new[] { 10, 10, 15 };
                    break;
                default:
                    return System.Array.Empty<int>();
            }

            if (totalCount <= 1)
                return System.Array.Empty<int>();

            int weightTotal = 0;
            foreach (int weight in weights)
                weightTotal += weight;

            var boundaries = new List<int>();
            int accumulated = 0;
            for (int i = 0; i < weights.Length - 1; i++)
            {
                accumulated += weights[i];
                int boundary = Mathf.Clamp(
                    Mathf.RoundToInt(totalCount * accumulated / (float)weightTotal),
                    1,
                    totalCount - 1);
                if (boundaries.Count == 0 || boundary > boundaries[boundaries.Count - 1])
                    boundaries.Add(boundary);
            }

            return boundaries.ToArray();
        }

        private static float GetWavePause(int day)
        {
            return day == 1 ? 3f : 2f;
        }

        private int GetSpawnSide()
        {
            // Before day 6 every enemy uses side -1; from day 6 each enemy picks a side with even
            // odds.
            if (activeDay < 6)
                return -1;

            return Random.value < 0.5f ? -1 : 1;
        }

        private void CheckAllClear()
        {
            if (dayActive && RemainingToSpawn <= 0 && AliveCount <= 0)
            {
                // Cleared before CompleteDay so a second check, from the coroutine or another
                // Notify, cannot complete the day twice.
                dayActive = false;
                GameManager.Instance.CompleteDay();
            }
        }
    }
}
