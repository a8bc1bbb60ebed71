/*
 * Tests the scripted tutorials: ST01 runs in a new game's Tutorial state and ends in the Day 1
 * battle, either played through or skipped. ST02 runs on continuing a Day 2 save and walks through
 * the preparation panels. Input comes from Player key presses, mouse moves and clicks, with waits
 * so the typed lines finish.
 */
using System.IO;
using Xunit;
using ZombieDefense.Host;

namespace ZombieDefense.Tests
{
    public sealed class StoryTests : GameTest
    {
        [Fact]
        public void NewGameTutorialPlaysST01ThenStartsTheDayOneBattle()
        {
            StartNewMaleRun();
            Assert.Equal(GameState.Tutorial, Game.State);
            Assert.True(ScenarioManager.IsAnyScenarioPlaying);
            Assert.DoesNotContain("text: ST01 導入 1/3", Player.Screen());

            // Enter finishes the line being typed, then advances to the next one.
            Player.Press("enter");
            Assert.Contains("text: ST01 導入 1/3", Player.Screen());
            Assert.Contains("text: ▼", Player.Screen());
            Player.Press("enter");
            Player.Wait(1f);
            Assert.Contains("text: ST01 導入 2/3", Player.Screen());
            Player.Press("enter");
            Player.Wait(1f);
            Player.Press("enter");

            Assert.Single(Player.Objects("ST01_HandgunPickup"));
            Assert.Null(Game.Weapon);
            // Walking right onto the pickup gives the player a weapon and removes the pickup.
            Hold("d", 0.3f);
            Assert.NotNull(Game.Weapon);
            Assert.Empty(Player.Objects("ST01_HandgunPickup"));
            Assert.Contains("text: A/Dキーで左右へ移動", Player.Screen());

            Hold("a", 0.8f);
            Assert.Contains("text: マウスで照準を移動", Player.Screen());
            // Moving the mouse a little on each of 50 frames satisfies the aiming step.
            for (int i = 0; i < 50; i++)
            {
                Player.Mouse(800f + i * 4f, 500f);
                Player.Frames(1);
            }

            Assert.Contains("text: 左クリックで5発撃つ（0/5）", Player.Screen());
            // The 0.3 second waits let each shot count; four shots show 4/5.
            for (int i = 0; i < 4; i++)
            {
                Player.Press("mouse0");
                Player.Wait(0.3f);
            }

            Assert.Contains("text: 左クリックで5発撃つ（4/5）", Player.Screen());
            Player.Press("mouse0");
            Player.Press("enter");
            Assert.Contains("text: ST01 締め 1/2", Player.Screen());
            Player.Press("enter");
            Player.Wait(1f);
            Assert.Contains("text: ST01 締め 2/2", Player.Screen());
            Player.Press("enter");

            Assert.False(ScenarioManager.IsAnyScenarioPlaying);
            Assert.Equal(GameState.Battle, Game.State);
            Player.Wait(3f);
            Assert.NotEmpty(Player.Objects("ノーマルゾンビ"));
        }

        [Fact]
        public void SkipDuringTheFirstLinesEndsST01AndStartsTheBattle()
        {
            StartNewMaleRun();
            Assert.True(ScenarioManager.IsAnyScenarioPlaying);

            // Skipping during the first lines still completes ST01 and gives the weapon, the same
            // outcome as playing it through.
            ClickOrFail("SKIP");

            Assert.False(ScenarioManager.IsAnyScenarioPlaying);
            Assert.True(Game.HasCompletedST01);
            Assert.Equal(GameState.Battle, Game.State);
            Assert.NotNull(Game.Weapon);
            Assert.Equal(8, Game.Enemies.TotalRemaining);
            Player.Wait(3f);
            Assert.NotEmpty(Player.Objects("ノーマルゾンビ"));
        }

        [Fact]
        public void DayTwoPreparationPlaysST02WithItsPanelsAndHoldsTheNextDay()
        {
            SaveFiles.Write(DataFolder, SaveFiles.Preparation, "{\"currentDay\": 2}");
            StartAtTitle();
            ClickOrFail("つづきから");
            Player.Wait(1f);
            Assert.Contains("text: ST02 導入", Player.Screen());

            string[] panels = { "トークン", "補給", "武器強化", "防壁", "通信設備強化" };
            foreach (string panel in panels)
            {
                Player.Press("enter");
                Player.Wait(1f);
                Assert.Contains("text: ST02 " + panel + "の説明", Player.Screen());
                Player.Press("enter");
                Assert.Contains("text: " + panel, Player.Screen());
                // While ST02 plays, the next-day button cannot be clicked and a direct
                // StartNextDay call leaves preparation in place.
                Assert.False(Player.Click("次の日を開始"));
                Game.StartNextDay();
                Assert.Equal(GameState.Preparation, Game.State);
            }

            Player.Press("enter");
            Player.Wait(1f);
            Assert.Contains("text: ST02 締め", Player.Screen());
            Player.Press("enter");

            Assert.False(ScenarioManager.IsAnyScenarioPlaying);
            Assert.True(Game.HasCompletedST02);
            // Only after ST02 ends does the next-day button start the Day 2 battle.
            ClickOrFail("次の日を開始");
            Assert.Equal(GameState.Battle, Game.State);
            Assert.Equal(2, Game.CurrentDay);
        }
    }
}
