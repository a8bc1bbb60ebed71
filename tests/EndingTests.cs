/*
 * Drives the game through both endings. The demo ending follows day 5 and the full ending follows
 * day 25. ClearDayFive and the full-ending test both start from a retry snapshot through the
 * inherited ContinueSnapshot, then kill zombies until the battle leaves the Battle state. The
 * tests advance simulated time with Player.Wait and read the rendered lines from Player.Screen to
 * check fades, messages, credits, the return to the title and the saved state. DemoCanvasImage and
 * DemoCanvasContent reach into the scene objects under DemoEndingCanvas to read alpha values
 * directly.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using ZombieDefense.Host;

namespace ZombieDefense.Tests
{
    public sealed class EndingTests : SnapshotTest
    {
        /// <summary>
        /// Matched with StartsWith twice: once to find the demo message after the fade, and once to
        /// confirm it is gone after the return to the title.
        /// </summary>
        private const string DemoMessageStart = "text: 体験版はここまでです。";

        private void ClearDayFive()
        {
            // ContinueSnapshot writes this day-5 snapshot, boots to the title and continues, so
            // the click below starts day 5's battle.
            ContinueSnapshot("{\"currentDay\":5,\"npcProgressVersion\":2}");
            ClickOrFail("次の日を開始");
            // The battle gets at most 60 simulated seconds; if it has not ended by then, the state
            // is still Battle and the assert below fails.
            KillZombiesUntilBattleEnds(60f);
            Assert.Equal(GameState.Ending, Game.State);
        }

        private static UnityEngine.UI.Image DemoCanvasImage(string name)
        {
            // Single throws unless exactly one Image both has this name and sits directly under
            // DemoEndingCanvas, so a same-named image elsewhere does not count.
            return Object.FindObjectsByType<UnityEngine.UI.Image>().Single(i => i.name == name && i.transform.parent.name == "DemoEndingCanvas");
        }

        private static CanvasGroup DemoCanvasContent()
        {
            return Object.FindObjectsByType<CanvasGroup>().Single(g => g.transform.parent.name == "DemoEndingCanvas");
        }

        [Fact]
        public void ClearingDayFiveFadesOutToTheDemoMessageAndItsButtonReturnsToTitle()
        {
            ClearDayFive();
            Player.Wait(0.25f);
            // Halfway through the fade to black the message is still hidden and its button is not yet live.
            float fade = DemoCanvasImage("Background").color.a;
            // The range is wide because Player.Wait steps whole frames, so the alpha at 0.25 s
            // only needs to be part-way.
            Assert.InRange(fade, 0.2f, 0.8f);
            Assert.Equal(0f, DemoCanvasContent().alpha);
            Assert.Contains("button: [タイトルへ戻る] (not clickable)", Player.Screen());

            // 0.25 s plus 0.35 s gives 0.6 s after the battle ended, and by then both the
            // background and the content must be fully opaque.
            Player.Wait(0.35f);
            Assert.Equal(1f, DemoCanvasImage("Background").color.a);
            Assert.Equal(1f, DemoCanvasContent().alpha);
            Assert.Contains(Player.Screen(), l => l.StartsWith(DemoMessageStart) && l.Contains("Day6～Day25までの戦い"));
            ClickOrFail("タイトルへ戻る");
            // The title state is only checked after a further 0.6 s, so the return is allowed to
            // take time after the click.
            Player.Wait(0.6f);
            Assert.Equal(GameState.Title, Game.State);
            Assert.Contains("button: [ゲーム開始]", Player.Screen());
            Assert.DoesNotContain(Player.Screen(), l => l.StartsWith(DemoMessageStart));

            // Only the preparation save moved on to day 6; the day-5 snapshot is what つづきから opens.
            Assert.Contains("\"currentDay\": 6", File.ReadAllText(Path.Combine(DataFolder, SaveFiles.Preparation)));
            // Continue opens day 5 even though the preparation file now says day 6, because past
            // day 5 only the snapshot can be continued.
            ClickOrFail("つづきから");
            Assert.Equal(GameState.Preparation, Game.State);
            Assert.Contains("text: Day5 準備", Player.Screen());
        }

        [Fact]
        public void EnterOrSpaceOnTheDemoMessageReturnsToTitleOnlyAfterTheFade()
        {
            ClearDayFive();
            // Enter is pressed before the fade has finished; after 0.6 s the state is still
            // Ending, so that early press is not held and acted on later.
            Player.Press("enter");
            Player.Wait(0.6f);
            Assert.Equal(GameState.Ending, Game.State);

            Player.Press("space");
            Player.Wait(0.6f);
            Assert.Equal(GameState.Title, Game.State);
        }

        [Fact]
        public void ContinueWithOnlyAPreparationSavePastDayFiveStaysAtTheTitle()
        {
            // Only a preparation save exists, at day 6, with no snapshot beside it, so continue
            // has nothing it may open.
            SaveFiles.Write(DataFolder, SaveFiles.Preparation, "{\"currentDay\":6,\"npcProgressVersion\":2}");
            StartAtTitle();
            ClickOrFail("つづきから");
            Assert.Equal(GameState.Title, Game.State);
            Assert.Contains("text: セーブデータがありません。", Player.Screen());
        }
    
        [Fact]
        public void ClearingDayTwentyFivePlaysTheFullEndingAndReturnsToTitleWithTheGameCleared()
        {
            // With both ST08 and ST09 marked done, day 25 starts without the ST09 scene that
            // DayTwentyFivePlaysST09AfterTheWeaponIsMadeAndBeforeTheZombies expects.
            ContinueSnapshot("{\"currentDay\":25,\"hasCompletedST08\":true,\"hasCompletedST09\":true,\"npcProgressVersion\":2}");
            ClickOrFail("次の日を開始");
            // Day 25 gets a 90 s cap instead of 60.
            KillZombiesUntilBattleEnds(90f);
            Assert.Equal(GameState.Ending, Game.State);
            // The time scale is 0 here, yet the ending keeps moving under Player.Wait below.
            Assert.Equal(0f, Time.timeScale);
            Assert.True(Game.Ending.IsEndingPlaying);

            // Fade to black (0.5 s), the helicopter lead-in (1.25 s), then the game-clear screen.
            Player.Wait(0.4f);
            // At 0.4 s the 0.5 s fade is still running.
            Assert.DoesNotContain("text: ゲームクリア", Player.Screen());
            Player.Wait(2f);
            // At 2.4 s the 1.75 s of fade and lead-in is over, so the clear screen is up.
            Assert.Contains("text: ゲームクリア", Player.Screen());
            Player.Wait(3f);
            Assert.DoesNotContain("text: ゲームクリア", Player.Screen());

            var seen = PlaySceneLinesWithEnter();
            // Lines builds the expected texts "text: ENDING エンディング 1/9" through "9/9".
            AssertInOrder(seen, Lines("ENDING エンディング", 9));
            Player.Wait(2f);
            Assert.Contains(Player.Screen(), l => l.Contains("<b>Created by</b>") && l.Contains("Special Thanks"));
            Assert.Contains("Warning: BGM is unavailable: Track=Ending", Log);

            // Without the ending track the credits roll for the 75 s fallback, then the thank-you.
            Player.Wait(75f);
            Assert.Contains("text: Thank you for playing!", Player.Screen());
            // Four seconds after the thank-you, the game is back at the title with time running
            // again.
            Player.Wait(4f);
            Assert.Equal(GameState.Title, Game.State);
            Assert.Equal(1f, Time.timeScale);
            Assert.True(Game.GameCleared);
            Assert.Contains("\"gameCleared\": true", File.ReadAllText(Path.Combine(DataFolder, SaveFiles.Preparation)));

            // A cleared game offers nothing to continue.
            ClickOrFail("つづきから");
            Assert.Equal(GameState.Title, Game.State);
            Assert.Contains("text: セーブデータがありません。", Player.Screen());
        }

        /// <summary>The ending's dialogue is not a scenario: Enter advances it until the credits come.</summary>
        private static System.Collections.Generic.List<string> PlaySceneLinesWithEnter()
        {
            var seen = new System.Collections.Generic.List<string>();
            // The loop stops after 20 presses, or as soon as any line contains "Created by";
            // unlike PlaySceneWithEnter it asserts nothing, and the caller checks for the credits
            // instead.
            for (int i = 0; i < 20 && !Player.Screen().Any(l => l.Contains("Created by")); i++)
            {
                Player.Wait(1f);
                // A line already in seen is skipped. This keeps first-seen order, and a text that
                // stays up for several seconds is counted once.
                seen.AddRange(Player.Screen().Where(l => l.StartsWith("text: ") && !seen.Contains(l)));
                Player.Press("enter");
            }

            return seen;
        }
    }
}
