/*
 * Keeps one shared GameScaleSettings instance, loaded lazily from a JSON file in Unity's
 * persistent data folder, and converts sizes to world units. Settings loads on first use. Load,
 * Save, ExportJson and ImportJson each pass the instance through Sanitize, so the size fields stay
 * inside fixed ranges. Reset replaces the instance with defaults in memory only; nothing reaches
 * the file until Save writes it.
 */
using System;
using System.IO;
using UnityEngine;

namespace ZombieDefense
{
    public static class GameScaleSettingsDatabase
    {
        private const string FileName = "game_scale_settings.json";

        private static GameScaleSettings settings;

        public static string FilePath
        {
            get
            {
                return Path.Combine(Application.persistentDataPath, FileName);
            }
        }

        public static GameScaleSettings Settings
        {
            get
            {
                // The first read runs Load, which also stores its result, so later reads return
                // that same instance.
                return settings ?? Load();
            }
        }

        public static float PixelsPerUnit
        {
            get
            {
                return GameScaleSettings.PixelsPerUnit;
            }
        }

        /// <summary>
        /// When the file is missing, the settings already in memory are kept, or defaults are
        /// created if there are none. A file that JsonUtility cannot parse throws
        /// ArgumentException, and that case also falls back to defaults.
        /// </summary>
        public static GameScaleSettings Load()
        {
            if (File.Exists(FilePath))
            {
                try
                {
                    settings = JsonUtility.FromJson<GameScaleSettings>(File.ReadAllText(FilePath));
                }
                catch (ArgumentException)
                {
                    settings = null;
                }
            }

            if (settings == null)
            {
                settings = new GameScaleSettings();
            }

            Sanitize(settings);
            return settings;
        }

        public static void Save()
        {
            if (settings == null)
            {
                settings = new GameScaleSettings();
            }

            Sanitize(settings);
            File.WriteAllText(FilePath, JsonUtility.ToJson(settings, true));
        }

        public static string ExportJson()
        {
            if (settings == null)
            {
                settings = Load();
            }

            Sanitize(settings);
            return JsonUtility.ToJson(settings, true);
        }

        /// <summary>
        /// Null or empty input leaves the current settings untouched. Nothing is written to disk
        /// until Save runs.
        /// </summary>
        public static void ImportJson(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return;
            }

            settings = JsonUtility.FromJson<GameScaleSettings>(json) ?? new GameScaleSettings();
            Sanitize(settings);
        }

        /// <summary>
        /// All default values already lie inside the ranges Sanitize enforces, and the file on disk
        /// is left as it is.
        /// </summary>
        public static void Reset()
        {
            settings = new GameScaleSettings();
        }

        /// <summary>
        /// Example: 32 pixels at 16 pixels per unit is 2 world units.
        /// </summary>
        public static float PixelsToUnits(float pixels)
        {
            return pixels / PixelsPerUnit;
        }

        /// <summary>
        /// Floors below 1 are treated as floor 1. With the default values, floor 3 sits at -2.4 + 2
        /// × 6.5 = 10.6.
        /// </summary>
        public static float GetFloorY(int floor)
        {
            int index = Mathf.Max(1, floor);
            return Settings.floorBaseY + (index - 1) * Mathf.Max(0.01f, Settings.floorHeightUnits);
        }

        /// <summary>
        /// Clamps every scale and size field into a fixed range; for example, display scales go
        /// into 0.1 to 5 and the camera size into 2 to 30. floorBaseY and the debug flags are left
        /// as read.
        /// </summary>
        private static void Sanitize(GameScaleSettings value)
        {
            value.playerDisplayScale = Mathf.Clamp(value.playerDisplayScale, 0.1f, 5f);
            value.npcDisplayScale = Mathf.Clamp(value.npcDisplayScale, 0.1f, 5f);
            value.zombieDisplayScale = Mathf.Clamp(value.zombieDisplayScale, 0.1f, 5f);
            value.weaponDisplayScale = Mathf.Clamp(value.weaponDisplayScale, 0.1f, 5f);
            value.buildingDisplayScale = Mathf.Clamp(value.buildingDisplayScale, 0.1f, 5f);
            value.furnitureDisplayScale = Mathf.Clamp(value.furnitureDisplayScale, 0.1f, 5f);
            value.cameraOrthographicSize = Mathf.Clamp(value.cameraOrthographicSize, 2f, 30f);
            value.floorHeightUnits = Mathf.Clamp(value.floorHeightUnits, 1f, 12f);
            value.floorThicknessUnits = Mathf.Clamp(value.floorThicknessUnits, 0.05f, 2f);
            value.doorWidthUnits = Mathf.Clamp(value.doorWidthUnits, 0.5f, 5f);
            value.doorHeightUnits = Mathf.Clamp(value.doorHeightUnits, 1f, 7f);
            value.normalBarrierWidthUnits = Mathf.Clamp(value.normalBarrierWidthUnits, 0.5f, 6f);
            value.normalBarrierHeightUnits = Mathf.Clamp(value.normalBarrierHeightUnits, 0.5f, 5f);
            value.finalBarrierWidthUnits = Mathf.Clamp(value.finalBarrierWidthUnits, 0.5f, 8f);
            value.finalBarrierHeightUnits = Mathf.Clamp(value.finalBarrierHeightUnits, 0.5f, 6f);
        }
    }
}
