/*
 * Holds the helpers and checks for days past 5. The checks cover multi-floor stages, the later
 * zombie kinds, the ST04 to ST09 scenes and the two base moves. A typical case calls
 * ContinueSnapshot to write a retry snapshot, boot and continue, then clicks to start the day.
 * KillZombiesUntilBattleEnds damages every alive enemy every 0.25 s until the state leaves Battle.
 * PlaySceneWithEnter pushes a scenario through with Enter and returns the texts it saw.
 * AssertInOrder checks those texts against an expected sequence, which is often built with Lines.
 */
using System.Collections.Generic;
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
            // The file is written before StartAtTitle, so it is already on disk when the title's
            // continue button is clicked.
            SaveFiles.Write(DataFolder, SaveFiles.Snapshot, json);
            StartAtTitle();
            ClickOrFail("つづきから");
        }

        /// <summary>Kills every zombie through its damage method until the battle ends or the time runs out.</summary>
        protected static void KillZombiesUntilBattleEnds(float maxSeconds)
        {
            // The condition is checked every 0.25 s step, so the loop stops as soon as the state
            // turns to Result or Ending. With maxSeconds 60 it runs at most 240 rounds.
            for (float t = 0f; t < maxSeconds && Game.State == GameState.Battle; t += 0.25f)
            {
                // ToList takes a fixed copy first, so the foreach does not walk AliveEnemies while
                // enemies are dying.
                foreach (Enemy enemy in Game.Enemies.AliveEnemies.ToList())
                {
                    enemy.TakeDamage(100000);
                }

                Player.Wait(0.25f);
            }
        }

        /// <summary>Presses Enter through the playing scene, a second apart, and returns the texts it showed, in order.</summary>
        protected static List<string> PlaySceneWithEnter()
        {
            var seen = new List<string>();
            // At most 40 presses a second apart. The loop ends early once no scenario is playing,
            // and the assert after it fails if a scene is still running after the 40th press.
            for (int i = 0; i < 40 && ScenarioManager.IsAnyScenarioPlaying; i++)
            {
                Player.Wait(1f);
                // Texts already seen are skipped, so each one appears once, at the place it first
                // showed up.
                seen.AddRange(Player.Screen().Where(l => l.StartsWith("text: ") && !seen.Contains(l)));
                Player.Press("enter");
            }

            Assert.False(ScenarioManager.IsAnyScenarioPlaying);
            return seen;
        }

        protected static string[] Lines(string prefix, int count)
        {
            // For example, Lines("ST06 締め", 2) gives "text: ST06 締め 1/2" and "text: ST06 締め 2/2".
            return Enumerable.Range(1, count).Select(i => "text: " + prefix + " " + i + "/" + count).ToArray();
        }

        protected void AssertInOrder(List<string> seen, params string[] texts)
        {
            // at starts at -1, and a missing text gives IndexOf -1, which is never greater than
            // at, so every expected text must be present. Each text must first appear after the
            // previous one's first appearance; other texts may come between them. With seen = [A,
            // X, B], the order (A, B) passes as 0 then 2, but (B, A) fails because 0 is not
            // greater than 2.
            int at = -1;
            foreach (string text in texts)
            {
                int next = seen.IndexOf(text);
                Assert.True(next > at, text + " not shown after the texts before it:\n" + string.Join("\n", seen));
                at = next;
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
            // Emily has no weapon yet, so ST04 waits for a later battle.
            Assert.False(ScenarioManager.IsAnyScenarioPlaying);
            // Day 21 has four floors, matching the layout check for day 21 in the next test.
            Assert.Equal(4, StageRuntime.Active.FloorCount);
            // Barrier objects are filtered out, and the " (" suffix is cut off before comparing
            // names.
            Assert.Equal(new[] { "Floor 2", "Floor 3", "Floor 4" }, Player.Objects("Floor ").Where(o => !o.Contains("Barrier")).Select(o => o.Split(" (")[0]));

            PlayerController player = Game.Player;
            Assert.Equal(1, player.CurrentFloor);
            // From where the battle starts, each W press 0.3 s apart climbs exactly one floor,
            // from 1 up to 4.
            for (int floor = 2; floor <= 4; floor++)
            {
                Player.Press("w");
                Player.Wait(0.3f);
                Assert.Equal(floor, player.CurrentFloor);
            }

            // Recording the height shows that going down moves the player's transform more than
            // one unit, not just the floor counter.
            float topY = player.transform.position.y;
            Player.Press("s");
            Player.Wait(0.3f);
            Assert.Equal(3, player.CurrentFloor);
            Assert.True(player.transform.position.y < topY - 1f);

            // Away from the stairs W does nothing.
            Player.SetKey("d", true);
            // Holding D for 1.5 s walks the player far enough that the W press below does not
            // change floors.
            Player.Wait(1.5f);
            Player.SetKey("d", false);
            Player.Press("w");
            Player.Wait(0.3f);
            Assert.Equal(3, player.CurrentFloor);
        }

        [Fact]
        public void StagesOfDaysElevenToTwentyFiveHaveTwoThreeOrFourFloors()
        {
            // Booting without waiting is enough here, because the layouts are read straight from
            // the database.
            Player.Boot(DataFolder);
            // These values fix the band edges: days 11 and 15 have two floors, day 16 has three,
            // and days 21 and 25 have four.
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
            // Fifteen seconds with no kills lets enough of day 24's spawns arrive for all five
            // kinds to be alive at once.
            Player.Wait(15f);

            var kinds = Game.Enemies.AliveEnemies.Select(e => e.Type).Distinct().ToList();
            foreach (EnemyType kind in new[] { EnemyType.Fast, EnemyType.Tank, EnemyType.EnhancedNormal, EnemyType.Burster, EnemyType.Mutant })
            {
                Assert.Contains(kind, kinds);
            }

            // They came in from both spawn points (x = -9.5 and 9.5) and walked up to the two entrance barriers.
            Assert.Contains(Game.Enemies.AliveEnemies, e => e.transform.position.x > -6f && e.transform.position.x < -5f);
            // This x window mirrors the left one, for zombies that came from the right side.
            Assert.Contains(Game.Enemies.AliveEnemies, e => e.transform.position.x > 5f && e.transform.position.x < 6f);
            // Each side's barrier must have lost some HP.
            Assert.Contains(Game.Barriers.AllBarriers, b => b.RouteSide == StageBarrierRouteSide.Left && b.CurrentHp < b.MaxHp);
            Assert.Contains(Game.Barriers.AllBarriers, b => b.RouteSide == StageBarrierRouteSide.Right && b.CurrentHp < b.MaxHp);
            // The mutant's shot needs a prefab that is not shipped.
            Assert.Contains("Error: EnemyProjectile prefab was not found at Resources/Projectiles/EnemyProjectile", Log);
        }

        [Fact]
        public void ABursterExplodesAtItsBarrierAndIsGoneWithoutPayingAReward()
        {
            // Day 16 is used because its waves include bursters.
            ContinueSnapshot("{\"currentDay\":16,\"npcProgressVersion\":2}");
            ClickOrFail("次の日を開始");
            Enemy burster = null;
            var killed = new HashSet<Enemy>();
            // At most 400 steps of 0.1 s, or 40 simulated seconds.
            for (float t = 0f; t < 40f; t += 0.1f)
            {
                // Only the bursters are left to act: every other zombie is killed as it comes.
                foreach (Enemy enemy in Game.Enemies.AliveEnemies.Where(e => e.Type != EnemyType.Burster).ToList())
                {
                    // A HashSet, so an enemy still listed on a later step is counted once in the
                    // reward sum.
                    killed.Add(enemy);
                    enemy.TakeDamage(100000);
                }

                // ReferenceEquals is used because UnityEngine.Object overrides ==, and only the
                // first burster found is tracked.
                if (ReferenceEquals(burster, null))
                {
                    burster = Game.Enemies.AliveEnemies.FirstOrDefault(e => e.Type == EnemyType.Burster);
                }

                Player.Wait(0.1f);
                // A destroyed object compares equal to null.
                if (!ReferenceEquals(burster, null) && burster == null)
                {
                    // Stops waiting as soon as the tracked burster has been destroyed.
                    break;
                }
            }

            // A reference that is still null means no burster ever spawned, which is a different
            // failure from one that never exploded.
            Assert.False(ReferenceEquals(burster, null), "no burster came");
            Assert.True(burster == null, "the burster did not explode");
            int lost = Game.Barriers.AllBarriers.Sum(b => b.MaxHp - b.CurrentHp);
            // Only bursters were left alive to act, so the total HP lost must be a positive
            // multiple of one burst. If BarrierDamage were 40, a loss of 40 or 80 would pass and
            // 60 would fail.
            Assert.True(lost > 0 && lost % EnemyCatalog.Get(EnemyType.Burster).BarrierDamage == 0, "barrier HP lost: " + lost);
            // The reward total equals only what the killed zombies pay, so the exploded burster
            // added nothing.
            Assert.Equal(killed.Sum(e => e.TokenReward), Game.Enemies.KillRewardTokens);
        }

        [Fact]
        public void StageTwoDaysFallBackToPreparationWithTheLoggedError()
        {
            ContinueSnapshot("{\"currentDay\":8,\"npcProgressVersion\":2}");
            ClickOrFail("次の日を開始");
            // Starting day 8 leaves the game in day 8's preparation, and the error asserted below
            // is logged.
            Assert.Equal(GameState.Preparation, Game.State);
            Assert.Contains("text: Day8 準備", Player.Screen());
            Assert.Contains(Log, l => l.StartsWith("Error: Stage 2 generation aborted for Day 8: StagePrefabCatalog was not found"));
        }
    
        [Fact]
        public void ST04PlaysAtTheFirstBattleEmilyCanJoinBeforeTheZombiesCome()
        {
            // Emily is marked encountered, armed and joined, which makes day 11's battle open with
            // ST04.
            ContinueSnapshot("{\"currentDay\":11,\"npcProgressVersion\":2,\"npcProgress\":[{\"npcId\":\"emily\",\"encountered\":true,\"weaponAcquired\":true,\"joined\":true}]}");
            ClickOrFail("次の日を開始");
            Assert.Equal(GameState.Battle, Game.State);
            Assert.True(ScenarioManager.IsAnyScenarioPlaying);
            Assert.Equal(0f, Time.timeScale);
            // During the scene the time scale is 0 and no zombies are pending yet.
            Assert.Equal(0, Game.Enemies.TotalRemaining);

            AssertInOrder(PlaySceneWithEnter(), Lines("ST04 エミリー参戦", 4));
            Assert.True(Game.HasCompletedST04);
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(GameState.Battle, Game.State);
            // The day's zombies are queued only after the scene, and their count matches day 11's
            // spawn table total.
            Assert.Equal(DaySpawnTable.Get(11).Total, Game.Enemies.TotalRemaining);
            // The stage layout has no NPC slot for her: the code skips her with its warning.
            Assert.Contains("Warning: NPC spawn skipped: StageID=<unknown>, NpcId=emily, dedicated anchor is missing", Log);
            // ST04's completion is already in the preparation file while the battle is still
            // going.
            Assert.Contains("\"hasCompletedST04\": true", File.ReadAllText(Path.Combine(DataFolder, SaveFiles.Preparation)));
        }

        [Fact]
        public void ClearingDayFifteenPlaysST06MovesTheBaseAndSophiaJoins()
        {
            ContinueSnapshot("{\"currentDay\":15,\"npcProgressVersion\":2}");
            Assert.Equal(NpcProgressState.Unencountered, Game.GetNpcProgressState("sophia"));
            ClickOrFail("次の日を開始");
            KillZombiesUntilBattleEnds(60f);
            Assert.True(ScenarioManager.IsAnyScenarioPlaying);
            // The scene starts from the Result state after the battle.
            Assert.Equal(GameState.Result, Game.State);

            List<string> seen = PlaySceneWithEnter();
            // Opening at the battlefield, then the move to the new base (day 16 preparation), the meeting and the panels.
            AssertInOrder(seen, Lines("ST06 導入", 5).Concat(new[] { "text: Day16 準備" }).Concat(Lines("ST06 出会い", 6))
                .Concat(new[] { "text: 新しい仲間", "text: アサルトライフル" }).Concat(Lines("ST06 締め", 2)).ToArray());
            Assert.Equal(GameState.Preparation, Game.State);
            Assert.Equal(16, Game.CurrentDay);
            Assert.True(Game.HasCompletedST06);
            Assert.Equal(NpcProgressState.JoinedWithoutWeapon, Game.GetNpcProgressState("sophia"));
            ClickOrFail("次の日を開始");
            Assert.Equal(GameState.Battle, Game.State);
            // Day 16 now has three floors, matching the layout check for day 16.
            Assert.Equal(3, StageRuntime.Active.FloorCount);
        }

        [Fact]
        public void ClearingDayTwentyPlaysST07MovesTheBaseDanielJoinsAndTheRepairStarts()
        {
            ContinueSnapshot("{\"currentDay\":20,\"npcProgressVersion\":2}");
            Assert.Equal(NpcProgressState.Unencountered, Game.GetNpcProgressState("daniel"));
            ClickOrFail("次の日を開始");
            KillZombiesUntilBattleEnds(60f);

            // The expected sequence holds 17 texts: 6 intro lines, the Day21 heading, 6 meeting
            // lines, 2 panels and 2 closing lines.
            AssertInOrder(PlaySceneWithEnter(), Lines("ST07 導入", 6).Concat(new[] { "text: Day21 準備" }).Concat(Lines("ST07 出会い", 6))
                .Concat(new[] { "text: 新しい仲間", "text: 通信設備修理" }).Concat(Lines("ST07 締め", 2)).ToArray());
            Assert.Equal(21, Game.CurrentDay);
            Assert.Equal(NpcProgressState.JoinedWithoutWeapon, Game.GetNpcProgressState("daniel"));
            Assert.True(Game.HasCompletedST07);
            Assert.True(Game.CommunicationRepairStarted);
            // The repair has started here; ST08 after day 24 is what completes it.
            Assert.False(Game.CommunicationRepairCompleted);
            Assert.Contains("button: [次の日を開始]", Player.Screen());
        }

        [Fact]
        public void ClearingDayTwentyFourPlaysTheST08RadioCallAndCompletesTheRepair()
        {
            ContinueSnapshot("{\"currentDay\":24,\"npcProgressVersion\":2}");
            ClickOrFail("次の日を開始");
            // Day 24 gets a 90 s cap.
            KillZombiesUntilBattleEnds(90f);
            Assert.Equal(GameState.Result, Game.State);

            List<string> seen = PlaySceneWithEnter();
            AssertInOrder(seen, new[] { "text: 無線" }.Concat(Lines("ST08 通信設備修理完了の無線", 10)).ToArray());
            Assert.True(Game.HasCompletedST08);
            Assert.True(Game.CommunicationRepairCompleted);
            Assert.Equal(GameState.Preparation, Game.State);
            Assert.Contains("text: Day25 準備", Player.Screen());
            // The snapshot is rewritten after the scene, so a later retry starts at day 25 with
            // ST08 done.
            string save = File.ReadAllText(Path.Combine(DataFolder, SaveFiles.Snapshot));
            Assert.Contains("\"currentDay\": 25", save);
            Assert.Contains("\"hasCompletedST08\": true", save);
        }

        [Fact]
        public void DayTwentyFivePlaysST09AfterTheWeaponIsMadeAndBeforeTheZombies()
        {
            // ST08 is done and ST09 is not, so ST09 plays when day 25 starts.
            ContinueSnapshot("{\"currentDay\":25,\"hasCompletedST08\":true,\"npcProgressVersion\":2}");
            ClickOrFail("次の日を開始");
            Assert.True(ScenarioManager.IsAnyScenarioPlaying);
            // While the scene plays, the weapon already exists and no zombies are queued.
            Assert.NotNull(Game.Weapon);
            Assert.Equal(0, Game.Enemies.TotalRemaining);

            AssertInOrder(PlaySceneWithEnter(), Lines("ST09 最終防衛", 13));
            Assert.True(Game.HasCompletedST09);
            Assert.Equal(DaySpawnTable.Get(25).Total, Game.Enemies.TotalRemaining);
        }

        [Fact]
        public void ADayTwentyFiveSaveWithoutTheRepairMarkersCountsST09AsSeen()
        {
            // There is no ST08 flag, yet ST09 counts as done right after continuing, before the
            // day starts.
            ContinueSnapshot("{\"currentDay\":25,\"npcProgressVersion\":2}");
            Assert.True(Game.HasCompletedST09);
            ClickOrFail("次の日を開始");
            Assert.False(ScenarioManager.IsAnyScenarioPlaying);
            Assert.Equal(DaySpawnTable.Get(25).Total, Game.Enemies.TotalRemaining);
        }
    }
}
