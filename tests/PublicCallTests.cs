/*
 * Tests calls made from outside the game's flow: the phone-number validator, the stage layout and
 * hitbox databases, and how the game falls back when their files are empty or cut off. The
 * databases hold what they loaded in static fields for the whole process, so the constructor and
 * Dispose clear those fields by reflection. That way each test's files, written into the data
 * folder before the run starts, are read afresh.
 */
using System;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using Xunit;
using ZombieDefense.Host;

namespace ZombieDefense.Tests
{
    /// <summary>Calls made from outside the game's own flow: the phone-number validator and the layout and hitbox databases.</summary>
    public sealed class PublicCallTests : GameTest, IDisposable
    {
        /// <summary>
        /// A one-floor stage whose player spawn, barrier and communication equipment positions the
        /// layout test then finds on the runtime objects.
        /// </summary>
        private const string HandLayout = @"{ ""stages"": [ {
            ""stageId"": ""Stage_00_OneFloor"", ""floorCount"": 1,
            ""floors"": [ { ""floorId"": ""Floor_1"", ""floorNumber"": 1, ""minX"": -7.8, ""maxX"": 7.6, ""y"": -2.4 } ],
            ""playerSpawn"": { ""id"": ""PlayerSpawn"", ""position"": { ""x"": -1.0, ""y"": -2.7 } },
            ""enemySpawns"": [ { ""id"": ""Spawn_Left_Floor1"", ""side"": -1, ""position"": { ""x"": -9.5, ""y"": -2.72 } } ],
            ""barrierPoints"": [ { ""id"": ""LeftEntranceBarrier"", ""side"": -1, ""position"": { ""x"": -3.0, ""y"": -2.4 } } ],
            ""communicationEquipment"": { ""id"": ""CommunicationEquipment"", ""position"": { ""x"": 5.0, ""y"": -1.6 } } } ] }";

        public PublicCallTests()
        {
            ForgetLoadedDatabases();
        }

        void IDisposable.Dispose()
        {
            // Clears the caches before the base class's cleanup runs, so the next test cannot see
            // this test's data.
            ForgetLoadedDatabases();
            Dispose();
        }

        [Fact]
        public void PhoneNumberValidatorFormatsTypedDigitsAndRefusesOthers()
        {
            var validator = ScriptableObject.CreateInstance<TMP_PhoneNumberValidator>();
            string text = string.Empty;
            int pos = 0;
            // Each digit is accepted and returned as typed, while the validator rewrites the text
            // around it.
            foreach (char digit in "5551234567")
            {
                Assert.Equal(digit, validator.Validate(ref text, ref pos, digit));
            }
            Assert.Equal("(555) 123-4567", text);
            // The caret ends at 14, the length of the formatted text including brackets, space and
            // dash.
            Assert.Equal(14, pos);

            // A non-digit is refused with '\0' and leaves the text as it was.
            Assert.Equal('\0', validator.Validate(ref text, ref pos, 'x'));
            Assert.Equal("(555) 123-4567", text);
        }

        [Fact]
        public void LayoutFileWrittenForTheDayMovesTheStageAndRoundTrips()
        {
            File.WriteAllText(Path.Combine(DataFolder, "stage_layout_data.json"), HandLayout);
            StartNewMaleRun();
            Player.Wait(0.5f);
            Assert.Contains("Player (-1.00, -2.70)", Player.Objects("Player"));
            Assert.Contains("Communication Equipment Runtime (5.00, -1.60)", Player.Objects("Communication"));
            Assert.Contains("Left Entrance Barrier (-3.00, -2.40)", Player.Objects("Barrier"));

            StageLayoutDatabase.Save();
            string saved = File.ReadAllText(StageLayoutDatabase.FilePath);
            // Importing an empty stage list makes GetOrCreateForDay build the default stage, whose
            // spawn x is 2.5.
            StageLayoutDatabase.ImportJson("{ \"stages\": [] }");
            Assert.Equal(2.5f, StageLayoutDatabase.GetOrCreateForDay(1).playerSpawn.position.x);
            StageLayoutDatabase.ImportJson(saved);
            // Re-importing the saved text restores the spawn at -1 and exports the same text
            // exactly.
            Assert.Equal(saved, StageLayoutDatabase.ExportJson());
            Assert.Equal(-1f, StageLayoutDatabase.GetOrCreateForDay(1).playerSpawn.position.x);
        }

        [Theory]
        [InlineData("")]
        [InlineData("{ \"stages\": [ {")]
        public void EmptyOrTruncatedLayoutAndScaleFilesFallBackToTheDefaults(string content)
        {
            File.WriteAllText(Path.Combine(DataFolder, "stage_layout_data.json"), content);
            File.WriteAllText(Path.Combine(DataFolder, "game_scale_settings.json"), content);
            StartNewMaleRun();
            Player.Wait(0.5f);
            // Neither file can be read, so the player stands at the default spawn.
            Assert.Contains("Player (2.50, -2.70)", Player.Objects("Player"));
            // The unreadable layout file is left as it was rather than overwritten.
            Assert.Equal(content, File.ReadAllText(StageLayoutDatabase.FilePath));
        }

        [Fact]
        public void HitboxFileSizesThePlayersBodyAndRoundTrips()
        {
            File.WriteAllText(Path.Combine(DataFolder, "hitbox_settings.json"),
                "{ \"profiles\": [ { \"id\": \"Player\", \"body\": { \"size\": { \"x\": 1.5, \"y\": 3 } } } ] }");
            StartNewMaleRun();
            Player.Wait(0.5f);
            var body = (BoxCollider2D)GameManager.Instance.Player.GetComponent<HitboxController>().GetCollider(HitboxKind.Body);
            Assert.Equal(new Vector2(1.5f, 3f), body.size);

            // Profiles the game asked for and the file lacked were added as defaults, so Save writes them too.
            HitboxDatabase.Save();
            string saved = File.ReadAllText(HitboxDatabase.FilePath);
            Assert.Contains("\"id\": \"Barrier\"", saved);
            HitboxDatabase.ImportJson(saved);
            Assert.Equal(saved, HitboxDatabase.ExportJson());
            Assert.True(HitboxDatabase.TryGetProfile("Player", out HitboxProfile player));
            Assert.Equal(3f, player.body.size.y);
        }

        /// <summary>The databases keep what they read for the whole process; a fresh start reads the files again.</summary>
        private static void ForgetLoadedDatabases()
        {
            foreach ((Type type, string field) in new[] { (typeof(StageLayoutDatabase), "data"), (typeof(HitboxDatabase), "data"), (typeof(GameScaleSettingsDatabase), "settings") })
            {
                // GetField returns null if a field is renamed, so SetValue would then throw before
                // any test runs.
                type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            }
        }
    }
}
