using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using ZombieDefense.Host;

namespace ZombieDefense.Tests
{
    /// <summary>Starts from a retry snapshot written by hand, as a player who saved on a later day.</summary>
    public abstract class SnapshotTest : GameTest
    {
        /// <summary>Writes the snapshot (SaveManager's file and format), continues it and opens its day's preparation.</summary>
        protected void ContinueSnapshot(string json)
        {
            File.WriteAllText(Path.Combine(DataFolder, "zombie_defense_demo_retry_snapshot.json"), json);
            StartAtTitle();
            ClickOrFail("つづきから");
        }

        protected static GameManager Game => GameManager.Instance;

        /// <summary>Kills every zombie through its damage method until the battle ends or the time runs out.</summary>
        protected static void KillZombiesUntilBattleEnds(float maxSeconds)
        {
            for (float t = 0f; t < maxSeconds && Game.State == GameState.Battle; t += 0.25f)
            {
                foreach (Enemy enemy in Game.Enemies.AliveEnemies.ToList())
                {
                    enemy.TakeDamage(100000);
                }

                Player.Wait(0.25f);
            }
        }

        protected static void WaitUntil(System.Func<bool> done, float maxSeconds)
        {
            for (float t = 0f; t < maxSeconds && !done(); t += Player.FrameSeconds)
            {
                Player.Frames(1);
            }
        }
    }

    public sealed class LaterDayTests : SnapshotTest
    {
        [Fact]
        public void LaterStagesBuildTwoToFourFloorsAndTheStairsMoveThePlayer()
        {
            ContinueSnapshot("{\"currentDay\":21,\"npcProgressVersion\":2}");
            ClickOrFail("次の日を開始");
            Assert.Equal(GameState.Battle, Game.State);
            Assert.Equal(4, StageRuntime.Active.FloorCount);
            Assert.Equal(new[] { "Floor 2", "Floor 3", "Floor 4" }, Player.Objects("Floor ").Where(o => !o.Contains("Barrier")).Select(o => o.Split(" (")[0]));

            PlayerController player = Game.Player;
            Assert.Equal(1, player.CurrentFloor);
            for (int floor = 2; floor <= 4; floor++)
            {
                Player.Press("w");
                Player.Wait(0.3f);
                Assert.Equal(floor, player.CurrentFloor);
            }

            float topY = player.transform.position.y;
            Player.Press("s");
            Player.Wait(0.3f);
            Assert.Equal(3, player.CurrentFloor);
            Assert.True(player.transform.position.y < topY - 1f);

            // Away from the stairs W does nothing.
            Player.SetKey("d", true);
            Player.Wait(1.5f);
            Player.SetKey("d", false);
            Player.Press("w");
            Player.Wait(0.3f);
            Assert.Equal(3, player.CurrentFloor);
        }

        [Fact]
        public void StagesOfDaysElevenToTwentyFiveHaveTwoThreeOrFourFloors()
        {
            Player.Boot(DataFolder);
            Assert.Equal(2, StageLayoutDatabase.GetOrCreateForDay(11).floorCount);
            Assert.Equal(2, StageLayoutDatabase.GetOrCreateForDay(15).floorCount);
            Assert.Equal(3, StageLayoutDatabase.GetOrCreateForDay(16).floorCount);
            Assert.Equal(4, StageLayoutDatabase.GetOrCreateForDay(21).floorCount);
            Assert.Equal(4, StageLayoutDatabase.GetOrCreateForDay(25).floorCount);
        }

        [Fact]
        public void LaterDayZombiesOfEveryKindSpawnFromBothSidesAndAttackTheBarriers()
        {
            ContinueSnapshot("{\"currentDay\":24,\"npcProgressVersion\":2}");
            ClickOrFail("次の日を開始");
            Player.Wait(15f);

            var kinds = Game.Enemies.AliveEnemies.Select(e => e.Type).Distinct().ToList();
            foreach (EnemyType kind in new[] { EnemyType.Fast, EnemyType.Tank, EnemyType.EnhancedNormal, EnemyType.Burster, EnemyType.Mutant })
            {
                Assert.Contains(kind, kinds);
            }

            // They came in from both spawn points (x = -9.5 and 9.5) and walked up to the two entrance barriers.
            Assert.Contains(Game.Enemies.AliveEnemies, e => e.transform.position.x > -6f && e.transform.position.x < -5f);
            Assert.Contains(Game.Enemies.AliveEnemies, e => e.transform.position.x > 5f && e.transform.position.x < 6f);
            // The mutant's shot needs a prefab that is not shipped.
            Assert.Contains("Error: EnemyProjectile prefab was not found at Resources/Projectiles/EnemyProjectile", Log);
        }

        [Fact]
        public void StageTwoDaysFallBackToPreparationWithTheLoggedError()
        {
            ContinueSnapshot("{\"currentDay\":8,\"npcProgressVersion\":2}");
            ClickOrFail("次の日を開始");
            Assert.Equal(GameState.Preparation, Game.State);
            Assert.Contains("text: Day8 準備", Player.Screen());
            Assert.Contains(Log, l => l.StartsWith("Error: Stage 2 generation aborted for Day 8: StagePrefabCatalog was not found"));
        }
    }
}
