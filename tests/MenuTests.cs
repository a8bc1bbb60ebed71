/*
 * Covers the title, continue, pause, settings and BGM behaviour. Each case boots with StartAtTitle
 * in its own data folder, often after writing save files there. StartDayThreeBattle continues a
 * day-3 preparation save and starts its battle, for the pause tests. ZombieXs and Volume read
 * scene objects directly to check that a pause freezes movement and that the sliders set volumes.
 * Some cases boot twice to see what survives a restart.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using ZombieDefense.Host;

namespace ZombieDefense.Tests
{
    public sealed class MenuTests : GameTest
    {
        /// <summary>
        /// The 777 tokens and barrier level 2 are what ContinueAfterRestartOpensTheSavedPreparation
        /// expects to see again after a restart.
        /// </summary>
        private const string DayThree = "{\"currentDay\": 3, \"tokens\": 777, \"barrierLevel\": 2}";

        /// <summary>Continues a Day 3 save and starts its battle, with zombies walking in.</summary>
        private void StartDayThreeBattle()
        {
            SaveFiles.Write(DataFolder, SaveFiles.Preparation, DayThree);
            StartAtTitle();
            ClickOrFail("つづきから");
            ClickOrFail("次の日を開始");
            // Six seconds gives the zombies time to spawn; NotEmpty needs at least one alive.
            Player.Wait(6f);
            Assert.NotEmpty(Game.Enemies.AliveEnemies);
        }

        private static List<float> ZombieXs()
        {
            // The positions are compared with exact float equality, so any movement at all makes
            // the lists differ.
            return Game.Enemies.AliveEnemies.Select(enemy => enemy.transform.position.x).ToList();
        }

        private static float Volume(string sourceName)
        {
            // First throws if no AudioSource sits on an object with this name.
            return Object.FindObjectsByType<AudioSource>().First(source => source.gameObject.name == sourceName).volume;
        }

        [Fact]
        public void ContinueAfterRestartOpensTheSavedPreparation()
        {
            SaveFiles.Write(DataFolder, SaveFiles.Preparation, DayThree);
            StartAtTitle();
            ClickOrFail("つづきから");
            // Continuing from a preparation save also writes a retry snapshot.
            Assert.True(File.Exists(Path.Combine(DataFolder, SaveFiles.Snapshot)));
            // Spending in preparation is not saved until the next checkpoint.
            ClickOrFail("バリケード");
            // After this 300-token upgrade, the restart below still shows 777 tokens and barrier
            // level 2.
            ClickOrFail("全バリケードを強化 - 300トークン");

            StartAtTitle();
            ClickOrFail("つづきから");
            Assert.Equal(GameState.Preparation, Game.State);
            Assert.Equal(new[] { "text: Day3 準備", "text: 所持トークン：777" }, Player.Screen().Take(2));
            Assert.Equal(2, Game.BarrierLevel);
        }

        [Fact]
        public void RetrySnapshotWinsOverThePreparationSave()
        {
            SaveFiles.Write(DataFolder, SaveFiles.Preparation, "{\"currentDay\": 4, \"tokens\": 900, \"communicationLevel\": 2}");
            SaveFiles.Write(DataFolder, SaveFiles.Snapshot, "{\"currentDay\": 6, \"tokens\": 555, \"communicationLevel\": 1}");
            StartAtTitle();
            ClickOrFail("つづきから");
            // The snapshot's day 6 and 555 tokens are shown, not the preparation save's day 4 and
            // 900.
            Assert.Equal(new[] { "text: Day6 準備", "text: 所持トークン：555" }, Player.Screen().Take(2));
            // The communication level is also the snapshot's 1, not 2.
            Assert.Equal(1, Game.CommunicationLevel);
            // The snapshot is kept for the next retry and the preparation save follows it.
            Assert.Contains("\"tokens\": 555", File.ReadAllText(Path.Combine(DataFolder, SaveFiles.Preparation)));
            // The snapshot keeps its day 6 after being continued.
            Assert.Contains("\"currentDay\": 6", File.ReadAllText(Path.Combine(DataFolder, SaveFiles.Snapshot)));
        }

        [Fact]
        public void ContinueWithoutAUsableSaveShowsTheNotice()
        {
            // No save files exist, so continue shows the notice.
            StartAtTitle();
            ClickOrFail("つづきから");
            Assert.Contains("text: セーブデータがありません。", Player.Screen());
            ClickOrFail("閉じる");
            Assert.DoesNotContain("text: セーブデータがありません。", Player.Screen());

            // Past day 5 only a retry snapshot can be continued.
            SaveFiles.Write(DataFolder, SaveFiles.Preparation, "{\"currentDay\": 6, \"tokens\": 900}");
            // No restart happens before this click; the title still shows the notice for the day-6
            // preparation save.
            ClickOrFail("つづきから");
            Assert.Contains("text: セーブデータがありません。", Player.Screen());
            Assert.Equal(GameState.Title, Game.State);

            // A cleared game is not continued either.
            SaveFiles.Write(DataFolder, SaveFiles.Preparation, "{\"currentDay\": 3, \"gameCleared\": true}");
            Assert.False(Game.CanContinue);
        }

        [Fact]
        public void EscapePausesTheBattleAndResumes()
        {
            StartDayThreeBattle();
            // Escape pauses and stops time, and the pause menu shows exactly these three buttons,
            // in this order.
            Player.Press("escape");
            Assert.Equal(GameState.Paused, Game.State);
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal(
                new[] { "button: [ゲームに戻る]", "button: [設定]", "button: [タイトルへ戻る]" },
                Player.Screen().Where(line => line.StartsWith("button:")));
            List<float> before = ZombieXs();
            Player.Wait(2f);
            // Over two paused seconds, no zombie moves.
            Assert.Equal(before, ZombieXs());

            Player.Press("escape");
            Assert.Equal(1f, Time.timeScale);
            Player.Wait(1f);
            // After resuming, one second is enough for at least one zombie to move.
            Assert.NotEqual(before, ZombieXs());

            Player.Press("escape");
            // Escape pauses again, and the resume button gives the same result as a second Escape.
            ClickOrFail("ゲームに戻る");
            Assert.Equal(GameState.Battle, Game.State);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void ReturnToTitleFromPauseLeavesTheBattle()
        {
            StartDayThreeBattle();
            Player.Press("escape");
            ClickOrFail("タイトルへ戻る");
            // One frame after the click, the state is Title, time runs again and no zombie objects
            // remain.
            Player.Frames(1);
            Assert.Equal(GameState.Title, Game.State);
            Assert.Equal(1f, Time.timeScale);
            Assert.Empty(Player.Objects("ノーマルゾンビ"));
            Assert.Contains("button: [ゲーム開始]", Player.Screen());
        }

        [Fact]
        public void TitleSettingsApplyAndStayAfterARestart()
        {
            StartAtTitle();
            ClickOrFail("設定");
            Assert.True(Player.Slide("Master Volume Slider", 0.5f));
            Assert.True(Player.Slide("BGM Volume Slider", 0.25f));
            Assert.True(Player.Slide("SE Volume Slider", 0.1f));
            // Master maps to AudioListener.volume, BGM to the "BGM AudioSource" and SE to the "UI
            // AudioSource".
            Assert.Equal(0.5f, AudioListener.volume);
            Assert.Equal(0.25f, Volume("BGM AudioSource"));
            Assert.Equal(0.1f, Volume("UI AudioSource"));
            // The slider set to 0.25 is shown as 25%.
            Assert.Contains("text: 25%", Player.Screen());
            ClickOrFail("戻る");
            Assert.Contains("button: [ゲーム開始]", Player.Screen());

            // A second boot in the same folder keeps the volumes and the slider positions.
            StartAtTitle();
            Assert.Equal(0.5f, AudioListener.volume);
            Assert.Equal(0.25f, Volume("BGM AudioSource"));
            ClickOrFail("設定");
            Assert.Equal(
                new[] { "slider: Master Volume Slider = 0.5", "slider: BGM Volume Slider = 0.25", "slider: SE Volume Slider = 0.1" },
                Player.Screen().Where(line => line.StartsWith("slider:")));
        }

        [Fact]
        public void PauseSettingsReturnToThePauseMenu()
        {
            StartDayThreeBattle();
            Player.Press("escape");
            ClickOrFail("設定");
            Assert.True(Player.Slide("SE Volume Slider", 0.4f));
            Assert.Equal(0.4f, Volume("UI AudioSource"));
            ClickOrFail("戻る");
            Assert.Contains("text: PAUSE", Player.Screen());
            // Going back from settings returns to the pause text with time still stopped.
            Assert.Equal(0f, Time.timeScale);

            // Escape closes the settings first, then resumes.
            ClickOrFail("設定");
            // With settings open, the first Escape only closes them; the second one resumes the
            // battle.
            Player.Press("escape");
            Assert.Contains("text: PAUSE", Player.Screen());
            Player.Press("escape");
            Assert.Equal(GameState.Battle, Game.State);
        }

        [Fact]
        public void EachStateAsksForItsTrackAndWarnsOnce()
        {
            SaveFiles.Write(DataFolder, SaveFiles.Preparation, DayThree);
            StartAtTitle();
            ClickOrFail("つづきから");
            ClickOrFail("タイトルへ戻る");
            ClickOrFail("つづきから");
            ClickOrFail("次の日を開始");
            // Combat can't end a battle here yet, so game over is called as the game's own check does.
            Game.GameOver("test");

            // Only four warnings appear even though the title and preparation were each entered
            // twice, so a missing track is reported once.
            Assert.Equal(
                new[] { "Title", "Shop", "Stage01", "GameOver" },
                Log.Where(line => line.StartsWith("Warning: BGM is unavailable: Track="))
                    .Select(line => line.Substring("Warning: BGM is unavailable: Track=".Length)));
            // The stage track follows the day: day 7 uses Stage02, and day 26 has no track.
            Assert.Equal(BgmTrack.Stage02, BgmCatalog.GetStageTrack(7));
            Assert.Equal(BgmTrack.None, BgmCatalog.GetStageTrack(26));
        }
    }
}
