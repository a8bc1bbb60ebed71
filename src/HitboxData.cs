/*
 * Holds the editable hitbox shapes. HitboxBoxData describes one box, and HitboxProfile groups a
 * character's or object's boxes and radii under an id. HitboxDatabase caches a single
 * HitboxSaveData that it loads lazily from a JSON file in Unity's persistent data path. Every
 * accessor loads on first use. GetProfile returns the cached profile object itself, creates and
 * adds a default for an unknown id, and changes reach disk only through Save. ExportJson and
 * ImportJson exchange the same JSON as text, and HitboxController rebuilds from these profiles.
 */
using System;
using System.IO;
using UnityEngine;

namespace ZombieDefense
{
    [Serializable]
    public sealed class HitboxBoxData
    {
        public bool enabled = true;
        public Vector2 offset;
        public Vector2 size = Vector2.one;

        /// <summary>
        /// Deep copy, so editing the copy leaves the cached profile untouched.
        /// </summary>
        public HitboxBoxData Clone()
        {
            return new HitboxBoxData { enabled = enabled, offset = offset, size = size };
        }
    }

    [Serializable]
    public sealed class HitboxProfile
    {
        public string id;
        public HitboxBoxData body = new HitboxBoxData();
        public HitboxBoxData hurt = new HitboxBoxData();
        /// <summary>
        /// Attack boxes start disabled. HitboxController still builds them so they can be switched
        /// on.
        /// </summary>
        public HitboxBoxData attack = new HitboxBoxData { enabled = false };
        public HitboxBoxData groundCheck = new HitboxBoxData();
        public HitboxBoxData interaction = new HitboxBoxData();
        public float projectileRadius = 0.14f;
        public float explosionRadius = 1.5f;

        public HitboxProfile Clone()
        {
            // Null boxes stay null in the copy instead of being replaced by defaults.
            return new HitboxProfile()
            {
                id = id,
                body = body?.Clone(),
                hurt = hurt?.Clone(),
                attack = attack?.Clone(),
                groundCheck = groundCheck?.Clone(),
                interaction = interaction?.Clone(),
                projectileRadius = projectileRadius,
                explosionRadius = explosionRadius
            };
        }
    }

    public static class HitboxDatabase
    {
        const string FileName = "hitbox_settings.json";
        static HitboxSaveData data;

        public static string FilePath => Path.Combine(Application.persistentDataPath, FileName);

        /// <summary>
        /// Touching Data triggers a load only while nothing is cached.
        /// </summary>
        public static HitboxSaveData Data => data ?? Load();

        public static HitboxSaveData Load()
        {
            // With no file, any profiles already in memory are kept. Unparseable or empty content
            // ends up as a fresh empty set.
            if (File.Exists(FilePath))
            {
                data = JsonUtility.FromJson<HitboxSaveData>(File.ReadAllText(FilePath));
            }
            if (data == null)
            {
                data = new HitboxSaveData();
            }
            return data;
        }

        public static void Save()
        {
            if (data == null) data = new HitboxSaveData();
            File.WriteAllText(FilePath, JsonUtility.ToJson(data, true));
        }

        public static string ExportJson()
        {
            if (data == null) data = Load();
            return JsonUtility.ToJson(data, true);
        }

        public static void ImportJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return;
            // Empty input is ignored and keeps the current data. Imported data replaces the cache
            // but is not written until Save.
            data = JsonUtility.FromJson<HitboxSaveData>(json) ?? new HitboxSaveData();
        }

        public static HitboxProfile GetProfile(string id)
        {
            if (data == null) data = Load();
            foreach (var profile in data.profiles)
            {
                if (profile.id == id) return profile;
            }
            // Unknown ids get a default that is added to the cache, so it is saved with the rest
            // on the next Save. TryGetProfile, by contrast, never creates.
            var created = CreateDefault(id);
            data.profiles.Add(created);
            return created;
        }

        public static bool TryGetProfile(string id, out HitboxProfile result)
        {
            if (data == null) data = Load();
            foreach (var profile in data.profiles)
            {
                if (profile.id == id)
                {
                    result = profile;
                    return true;
                }
            }
            result = null;
            return false;
        }

        public static void SetProfile(HitboxProfile profile)
        {
            if (data == null) data = Load();
            // Replaces any profile with the same id and appends the new one at the end of the
            // list.
            data.profiles.RemoveAll(existing => existing.id == profile.id);
            data.profiles.Add(profile);
        }

        public static void ResetProfile(string id)
        {
            if (data == null) data = Load();
            // The next GetProfile for this id regenerates the default.
            data.profiles.RemoveAll(profile => profile.id == id);
        }

        public static string GetCharacterProfileId(CharacterVisualKind kind, EnemyType enemyType)
        {
            if (kind == CharacterVisualKind.Player) return "Player";
            if (kind == CharacterVisualKind.Npc) return "NPC";
            // Any kind other than Player or Npc is treated as a zombie, keyed by its enemy type.
            return CharacterVisual.GetAdjustmentId(CharacterVisualKind.Zombie, enemyType);
        }

        static HitboxProfile CreateDefault(string id)
        {
            var profile = new HitboxProfile { id = id };
            if (id == "Barrier" || id == "FinalBarrier" || id == "CommunicationEquipment")
            {
                // Default boxes for fixed objects are sized per id. For CommunicationEquipment,
                // the 2x2.4 box raised 1.2 units matches the placeholder visual built in
                // CommunicationEquipment.
                var size = id == "FinalBarrier" ? new Vector2(3.5f, 3.0f) : id == "CommunicationEquipment" ? new Vector2(2f, 2.4f) : new Vector2(2.5f, 2.0f);
                var offset = id == "CommunicationEquipment" ? new Vector2(0f, 1.2f) : Vector2.zero;
                profile.body = new HitboxBoxData { enabled = true, offset = offset, size = size };
                profile.hurt = new HitboxBoxData { enabled = true, offset = offset, size = size };
                profile.attack = new HitboxBoxData { enabled = false, offset = Vector2.zero, size = Vector2.one };
                profile.groundCheck = new HitboxBoxData { enabled = false, offset = Vector2.zero, size = Vector2.one };
                // Interaction is enabled only for the equipment. It is padded by 0.4 units, so for
                // the equipment it is 2.4x2.8.
                profile.interaction = new HitboxBoxData { enabled = id == "CommunicationEquipment", offset = offset, size = size + Vector2.one * 0.4f };
                return profile;
            }

            var bodyWidth = GameScaleSettingsDatabase.PixelsToUnits(18f);
            var bodyHeight = GameScaleSettingsDatabase.PixelsToUnits(38f);
            if (id == "FastZombie") bodyWidth = GameScaleSettingsDatabase.PixelsToUnits(16f);
            else if (id == "TankZombie" || id == "EnhancedZombie")
            {
                bodyWidth = GameScaleSettingsDatabase.PixelsToUnits(22f);
                bodyHeight = GameScaleSettingsDatabase.PixelsToUnits(42f);
            }
            // The body centre sits half its height up, minus 0.02, so its bottom reaches just
            // below the owner's origin at the feet.
            profile.body = new HitboxBoxData { enabled = true, offset = new Vector2(0f, bodyHeight * 0.5f - 0.02f), size = new Vector2(bodyWidth, bodyHeight) };
            // The hurt box is centred at half the height and is 3 pixels wider and 4 pixels taller
            // than the body, so it slightly overlaps the body on every side.
            profile.hurt = new HitboxBoxData {
                enabled = true,
                offset = new Vector2(0f, bodyHeight * 0.5f),
                size = new Vector2(bodyWidth + GameScaleSettingsDatabase.PixelsToUnits(3f), bodyHeight + GameScaleSettingsDatabase.PixelsToUnits(4f))
            };
            profile.attack = new HitboxBoxData
            {
                enabled = false,
                offset = new Vector2(GameScaleSettingsDatabase.PixelsToUnits(18f), GameScaleSettingsDatabase.PixelsToUnits(18f)),
                size = new Vector2(GameScaleSettingsDatabase.PixelsToUnits(24f), GameScaleSettingsDatabase.PixelsToUnits(24f))
            };
            // The ground check spans from 4 pixels below the feet up to the feet, using 60% of the
            // body width.
            profile.groundCheck = new HitboxBoxData
            {
                enabled = true,
                offset = new Vector2(0f, -GameScaleSettingsDatabase.PixelsToUnits(2f)),
                size = new Vector2(bodyWidth * 0.6f, GameScaleSettingsDatabase.PixelsToUnits(4f))
            };
            profile.interaction = new HitboxBoxData
            {
                enabled = id == "Player",
                offset = new Vector2(GameScaleSettingsDatabase.PixelsToUnits(18f), GameScaleSettingsDatabase.PixelsToUnits(20f)),
                size = new Vector2(GameScaleSettingsDatabase.PixelsToUnits(28f), GameScaleSettingsDatabase.PixelsToUnits(36f))
            };
            return profile;
        }
    }
}
