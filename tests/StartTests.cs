/*
 * Tests startup: the splash scene comes first with no GameManager, the title follows with its
 * buttons, and the quit button raises EngineLoop's quit flag.
 */
using UnityEngine;
using Xunit;
using ZombieDefense.Host;

namespace ZombieDefense.Tests
{
    public sealed class StartTests : GameTest
    {
        [Fact]
        public void SplashLeadsToTitleScreenWithItsFourButtons()
        {
            Player.Boot(DataFolder);
            // One second in, the splash is still showing and GameManager does not exist yet.
            Player.Wait(1f);
            Assert.Equal("SplashScene", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.Null(GameManager.Instance);

            // Four seconds in, the title scene has loaded and created GameManager.
            Player.Wait(3f);
            Assert.Equal("TitleScene", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.NotNull(GameManager.Instance);
            Assert.Equal(
                new[]
                {
                    "text: ゾンビット ラストスタンド", "text: 体験版 / Demo Version",
                    "button: [ゲーム開始]", "button: [つづきから]", "button: [設定]", "button: [ゲーム終了]"
                },
                Player.Screen());
        }

        [Fact]
        public void QuitButtonEndsTheRun()
        {
            StartAtTitle();
            Assert.False(EngineLoop.QuitRequested);
            ClickOrFail("ゲーム終了");
            Assert.True(EngineLoop.QuitRequested);
        }
    }
}
