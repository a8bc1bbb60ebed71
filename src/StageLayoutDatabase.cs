/*
 * Keeps all stage layouts in one static save object backed by a JSON file in Unity's persistent
 * data folder. The object loads lazily on first access and is then shared by every method. Edits
 * through GetOrCreateForDay, Set, Reset or ImportJson stay in memory until Save writes the whole
 * object back. Layouts are keyed by stage id, and a day's id comes from day ranges, so several
 * days share one layout; a missing layout is generated with default positions and added to the
 * cache.
 */
using System;
using System.IO;
using UnityEngine;

namespace ZombieDefense
{
    public static class StageLayoutDatabase
    {
        private const string FileName = "stage_layout_data.json";
        /// <summary>
        /// Cached save object, null until the first load or import.
        /// </summary>
        private static StageLayoutSaveData data;

        public static string FilePath => Path.Combine(Application.persistentDataPath, FileName);
        /// <summary>
        /// Loads only when nothing is cached; after that it returns the same instance.
        /// </summary>
        public static StageLayoutSaveData Data => data ?? Load();

        /// <summary>
        /// Unparsable JSON makes JsonUtility throw ArgumentException and is treated like a missing
        /// file, giving an empty save object; other I/O exceptions pass through. If the file does
        /// not exist, an object already cached is kept and returned.
        /// </summary>
        public static StageLayoutSaveData Load()
        {
            if (File.Exists(FilePath))
            {
                try
                {
                    data = JsonUtility.FromJson<StageLayoutSaveData>(File.ReadAllText(FilePath));
                }
                catch (ArgumentException)
                {
                    data = null;
                }
            }

            if (data == null)
            {
                data = new StageLayoutSaveData();
            }

            return data;
        }

        public static void Save()
        {
            if (data == null)
            {
                data = new StageLayoutSaveData();
            }

            // Overwrites the file with indented JSON of the whole cache; with nothing loaded, it
            // writes an empty stage list.
            File.WriteAllText(FilePath, JsonUtility.ToJson(data, true));
        }

        public static string ExportJson()
        {
            if (data == null)
            {
                data = Load();
            }

            return JsonUtility.ToJson(data, true);
        }

        /// <summary>
        /// Replaces the cache without touching the file. Null or empty text is ignored, and a null
        /// parse result becomes an empty save object.
        /// </summary>
        public static void ImportJson(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return;
            }

            data = JsonUtility.FromJson<StageLayoutSaveData>(json) ?? new StageLayoutSaveData();
        }

        /// <summary>
        /// Returns the stored layout for the day's stage id, clamping its floor count to 1..4 in
        /// place; the first match wins. Otherwise a default layout is built and appended to the
        /// cache, so later days that map to the same id get that same object.
        /// </summary>
        public static StageLayoutData GetOrCreateForDay(int day)
        {
            if (data == null)
            {
                data = Load();
            }

            string stageId = GetStageIdForDay(day);
            foreach (StageLayoutData stage in data.stages)
            {
                if (stage.stageId == stageId)
                {
                    ClampFloorCount(stage);
                    return stage;
                }
            }

            StageLayoutData created = CreateDefault(day);
            data.stages.Add(created);
            return created;
        }

        public static void Set(StageLayoutData stage)
        {
            if (data == null)
            {
                data = Load();
            }

            // Removes every entry with the same id before appending, so the stage ends up last in
            // the list and appears only once.
            data.stages.RemoveAll(existing => existing.stageId == stage.stageId);
            data.stages.Add(stage);
        }

        public static void Reset(string stageId)
        {
            if (data == null)
            {
                data = Load();
            }

            data.stages.RemoveAll(stage => stage.stageId == stageId);
        }

        /// <summary>
        /// Four floor records are always created, and floors above floorCount are marked unusable.
        /// For example, a floorCount of 2 gives NPC slots on floors 1 and 2, a Floor2CenterBarrier,
        /// one Stair_1_2 transition, and the communication equipment on floor 2.
        /// </summary>
        private static StageLayoutData CreateDefault(int day)
        {
            int floorCount = BarrierManager.GetFloorCount(day);
            StageLayoutData stage = new StageLayoutData
            {
                stageId = GetStageIdForDay(day),
                displayName = string.Format("Day {0} Stage", day),
                floorCount = floorCount
            };
            _ = GameScaleSettingsDatabase.Settings;
            for (int floor = 1; floor <= 4; floor++)
            {
                bool available = floor <= floorCount;
                float floorY = GameScaleSettingsDatabase.GetFloorY(floor);
                stage.floors.Add(new StageFloorData
                {
                    floorId = floor <= 4 ? string.Format("Floor_{0}", floor) : "Rooftop",
                    floorNumber = floor,
                    minX = -7.8f,
                    maxX = 7.6f,
                    y = floorY,
                    playerWalkable = available,
                    enemyWalkable = available,
                    npcPlaceable = available
                });
            }

            // x 2.5 and the -0.3 offset match the player's fallback stair position and floor
            // offset.
            stage.playerSpawn = new StagePointData
            {
                id = "PlayerSpawn",
                floorNumber = 1,
                position = new Vector2(2.5f, GameScaleSettingsDatabase.GetFloorY(1) - 0.3f),
                side = 0,
                enabled = true
            };
            stage.enemySpawns.Add(new StagePointData
            {
                id = "Spawn_Left_Floor1",
                floorNumber = 1,
                position = new Vector2(-9.5f, GameScaleSettingsDatabase.GetFloorY(1) - 0.32f),
                side = -1,
                enabled = true
            });
            // The right-side spawn and barrier are in every default layout but are enabled only
            // from day 6, the first day of the left-right stage.
            stage.enemySpawns.Add(new StagePointData
            {
                id = "Spawn_Right_Floor1",
                floorNumber = 1,
                position = new Vector2(9.5f, GameScaleSettingsDatabase.GetFloorY(1) - 0.32f),
                side = 1,
                enabled = day >= 6
            });
            for (int floor = 1; floor <= floorCount; floor++)
            {
                stage.npcSlots.Add(new StagePointData
                {
                    id = string.Format("NPCSlot_Floor{0}_Left", floor),
                    floorNumber = floor,
                    position = new Vector2(-1.6f, GameScaleSettingsDatabase.GetFloorY(floor) - 0.3f),
                    side = -1,
                    enabled = true
                });
                stage.npcSlots.Add(new StagePointData
                {
                    id = string.Format("NPCSlot_Floor{0}_Right", floor),
                    floorNumber = floor,
                    position = new Vector2(-0.5f, GameScaleSettingsDatabase.GetFloorY(floor) - 0.3f),
                    side = 1,
                    enabled = true
                });
            }

            stage.barrierPoints.Add(new StagePointData
            {
                id = "LeftEntranceBarrier",
                floorNumber = 1,
                position = new Vector2(-4.7f, GameScaleSettingsDatabase.GetFloorY(1)),
                side = -1,
                enabled = true
            });
            stage.barrierPoints.Add(new StagePointData
            {
                id = "RightEntranceBarrier",
                floorNumber = 1,
                position = new Vector2(4.7f, GameScaleSettingsDatabase.GetFloorY(1)),
                side = 1,
                enabled = day >= 6
            });
            for (int floor = 2; floor <= floorCount; floor++)
            {
                stage.barrierPoints.Add(new StagePointData
                {
                    id = string.Format("Floor{0}CenterBarrier", floor),
                    floorNumber = floor,
                    position = new Vector2(1.5f, GameScaleSettingsDatabase.GetFloorY(floor)),
                    side = 0,
                    enabled = true
                });
            }

            stage.communicationEquipment = new StagePointData
            {
                id = "CommunicationEquipment",
                floorNumber = floorCount,
                position = new Vector2(6.5f, GameScaleSettingsDatabase.GetFloorY(floorCount) + 0.8f),
                enabled = true
            };
            // One transition for each pair of adjacent floors, with both ends at x 2.5 and 0.3
            // below each floor's height.
            for (int floor = 1; floor < floorCount; floor++)
            {
                stage.transitions.Add(new StageTransitionData
                {
                    id = string.Format("Stair_{0}_{1}", floor, floor + 1),
                    fromFloor = floor,
                    toFloor = floor + 1,
                    fromPosition = new Vector2(2.5f, GameScaleSettingsDatabase.GetFloorY(floor) - 0.3f),
                    toPosition = new Vector2(2.5f, GameScaleSettingsDatabase.GetFloorY(floor + 1) - 0.3f)
                });
            }

            // Clamps the stored count to 1..4 after the lists are built.
            ClampFloorCount(stage);
            return stage;
        }

        private static void ClampFloorCount(StageLayoutData stage)
        {
            stage.floorCount = Mathf.Clamp(stage.floorCount, 1, 4);
        }

        /// <summary>
        /// Days 1-5 map to the one-floor stage and 6-10 to the left-right stage; 11-15, 16-20 and
        /// 21 onward map to the two-, three- and four-floor stages. Days below 1 fall into the
        /// first.
        /// </summary>
        private static string GetStageIdForDay(int day)
        {
            if (day >= 21)
            {
                return "Stage_04_FourFloor";
            }

            if (day >= 16)
            {
                return "Stage_03_ThreeFloor";
            }

            if (day >= 11)
            {
                return "Stage_02_TwoFloor";
            }

            if (day >= 6)
            {
                return "Stage_01_LeftRight";
            }

            return "Stage_00_OneFloor";
        }
    }
}
