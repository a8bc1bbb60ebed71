/*
 * Keeps the project's physics layer names in one place and turns them into layer indices for game
 * objects. A name missing from the project resolves to layer 0 instead of -1. Stage object
 * categories map to a default layer, and ConfigureCollisionMatrix switches off collisions between
 * chosen layer pairs.
 */
using UnityEngine;

namespace ZombieDefense
{
    public static class HitboxLayerUtility
    {
        public const string Player = "Player";
        public const string Npc = "NPC";
        public const string Enemy = "Enemy";
        public const string PlayerProjectile = "PlayerProjectile";
        public const string EnemyProjectile = "EnemyProjectile";
        public const string Ground = "Ground";
        public const string Wall = "Wall";
        public const string Barrier = "Barrier";
        public const string Equipment = "Equipment";
        public const string Interaction = "Interaction";
        public const string StageTrigger = "StageTrigger";
        public const string Item = "Item";
        public const string IgnoreRaycast = "Ignore Raycast";
        public const string UI = "UI";

        /// <summary>
        /// All fourteen names above, gathered in one array.
        /// </summary>
        public static readonly string[] GameLayerNames =
        {
            Player, Npc, Enemy, PlayerProjectile, EnemyProjectile, Ground, Wall,
            Barrier, Equipment, Interaction, StageTrigger, Item, IgnoreRaycast, UI,
        };

        public static int GetLayer(string layerName)
        {
            int layer = LayerMask.NameToLayer(layerName);
            // NameToLayer gives -1 for an unknown name. That becomes 0, Unity's Default layer, so
            // obj.layer is never given an invalid value.
            return layer < 0 ? 0 : layer;
        }

        public static void ApplyLayer(GameObject obj, string layerName)
        {
            if (obj != null) obj.layer = GetLayer(layerName);
        }

        public static void ApplyLayerRecursive(GameObject obj, string layerName)
        {
            if (obj == null) return;
            int layer = GetLayer(layerName);
            // Passing true includes inactive children, and the result also holds obj's own
            // transform, so the root is set too.
            foreach (Transform child in obj.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.layer = layer;
            }
        }

        public static string GetDefaultStageLayer(string category)
        {
            // Examples: Stair maps to Ground, Building to Wall, Spawn to StageTrigger, and
            // Furniture or any unlisted category to Interaction. The Wall, Barrier, Equipment and
            // Item cases use constants whose text matches the category name.
            switch (category)
            {
                case "Floor":
                case "Stair":
                    return Ground;
                case "Building":
                case Wall:
                    return Wall;
                case Barrier:
                    return Barrier;
                case Equipment:
                    return Equipment;
                case "Spawn":
                case "EnemySpawn":
                case "NPCSpawn":
                case "PlayerSpawn":
                case "Route":
                case "CameraTarget":
                    return StageTrigger;
                case Item:
                    return Item;
                case "Background":
                case "FarBackground":
                case "Decoration":
                    return IgnoreRaycast;
                case "Furniture":
                default:
                    return Interaction;
            }
        }

        public static void ConfigureCollisionMatrix()
        {
            // Enemies pass through each other, player shots ignore the player and NPCs, and enemy
            // shots ignore enemies. Pairs not listed keep their current setting.
            Ignore(Enemy, Enemy, true);
            Ignore(PlayerProjectile, Player, true);
            Ignore(PlayerProjectile, Npc, true);
            Ignore(EnemyProjectile, Enemy, true);
        }

        private static void Ignore(string layerA, string layerB, bool ignore)
        {
            int first = LayerMask.NameToLayer(layerA);
            int second = LayerMask.NameToLayer(layerB);
            // A pair with a missing layer is skipped rather than passed on as -1.
            if (first >= 0 && second >= 0)
                Physics2D.IgnoreLayerCollision(first, second, ignore);
        }
    }
}
