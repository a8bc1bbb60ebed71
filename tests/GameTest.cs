using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;
using ZombieDefense.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZombieDefense.Tests
{
    /// <summary>Save files in SaveManager's format, written under the test's data folder.</summary>
    internal static class SaveFiles
    {
        public const string Preparation = "zombie_defense_demo_preparation_save.json";
        public const string Snapshot = "zombie_defense_demo_retry_snapshot.json";

        public static void Write(string folder, string fileName, string json)
        {
            File.WriteAllText(Path.Combine(folder, fileName), json);
        }
    }

    /// <summary>Each test boots the game afresh through the host's player, in a data folder of its own.</summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly string DataFolder = Path.Combine(Path.GetTempPath(), "zd-tests-" + Guid.NewGuid().ToString("N"));
        protected readonly List<string> Log = new List<string>();

        protected GameTest()
        {
            Directory.CreateDirectory(DataFolder);
            Application.logMessageReceived += Record;
        }

        public void Dispose()
        {
            Application.logMessageReceived -= Record;
            EngineLoop.Reset();
            Directory.Delete(DataFolder, true);
        }

        /// <summary>Boots and waits out the splash, so the title screen is up.</summary>
        protected void StartAtTitle()
        {
            Player.Boot(DataFolder);
            Player.Wait(4f);
        }

        protected static GameManager Game => GameManager.Instance;

        /// <summary>ゲーム開始, then 男性: a new run at Day 1.</summary>
        protected void StartNewMaleRun()
        {
            StartAtTitle();
            ClickOrFail("ゲーム開始");
            Player.Wait(0.5f);
            ClickOrFail("男性");
            Player.Frames(3);
        }

        protected static void Hold(string key, float seconds)
        {
            Player.SetKey(key, true);
            Player.Wait(seconds);
            Player.SetKey(key, false);
        }

        protected static string ScreenText => string.Join("\n", Player.Screen());

        protected static void ClickOrFail(string label)
        {
            Assert.True(Player.Click(label), "no clickable button " + label + " on:\n" + ScreenText);
        }

        private void Record(string message, string stackTrace, LogType type)
        {
            Log.Add(type + ": " + message);
        }
    }
}
