/*
 * Names the sorting layers and sorting orders used to stack sprites, and picks a default sorting
 * layer and order from a stage object's category string. Apply is where both are set on a
 * SpriteRenderer, with ObjectBack as the fallback layer.
 */
using UnityEngine;

namespace ZombieDefense
{
    public static class RenderLayerUtility
    {
        public const string FarBackground = "FarBackground";
        public const string Background = "Background";
        public const string BuildingBack = "BuildingBack";
        public const string Floor = "Floor";
        public const string ObjectBack = "ObjectBack";
        public const string Character = "Character";
        public const string Weapon = "Weapon";
        public const string ObjectFront = "ObjectFront";
        public const string Effect = "Effect";
        public const string Weather = "Weather";
        public const string Foreground = "Foreground";
        public const string Debug = "Debug";
        public const string UI = "UI";
        public const string Popup = "Popup";
        public const string Fade = "Fade";

        /// <summary>
        /// Lists all fifteen layer constants above in one array, in the same order they are
        /// declared.
        /// </summary>
        public static readonly string[] SortingLayerNames = new string[]
        {
            FarBackground,
            Background,
            BuildingBack,
            Floor,
            ObjectBack,
            Character,
            Weapon,
            ObjectFront,
            Effect,
            Weather,
            Foreground,
            Debug,
            UI,
            Popup,
            Fade
        };

        /// <summary>
        /// Sorting orders for a character's parts within one layer. Unity draws higher orders on
        /// top, so the head covers the arms, the arms cover the body and the body covers the legs,
        /// with each right limb drawn above its left one.
        /// </summary>
        public const int LeftLegOrder = 100;
        public const int RightLegOrder = 110;
        public const int BodyOrder = 200;
        public const int LeftArmOrder = 300;
        public const int RightArmOrder = 310;
        public const int HeadOrder = 500;

        /// <summary>
        /// Sorting orders for weapon and effect sprites; when two share a layer, the higher value
        /// draws over the lower one.
        /// </summary>
        public const int WeaponOrder = 0;
        public const int BulletOrder = 100;
        public const int MuzzleFlashOrder = 200;
        public const int HitEffectOrder = 300;
        public const int ExplosionOrder = 500;

        /// <summary>
        /// A null renderer is ignored, and a null or empty layer name becomes ObjectBack.
        /// </summary>
        public static void Apply(SpriteRenderer renderer, string sortingLayerName, int sortingOrder)
        {
            if (renderer == null)
            {
                return;
            }

            renderer.sortingLayerName = string.IsNullOrEmpty(sortingLayerName) ? ObjectBack : sortingLayerName;
            renderer.sortingOrder = sortingOrder;
        }

        /// <summary>
        /// A category name equal to a layer constant maps to that layer. Other known categories are
        /// grouped: Building and Wall go to BuildingBack, and spawn, route and camera markers go to
        /// Debug. Null or unknown categories fall to ObjectBack.
        /// </summary>
        public static string GetDefaultStageSortingLayer(string category)
        {
            switch (category)
            {
                case FarBackground:
                    return FarBackground;
                case Background:
                    return Background;
                case "Building":
                case "Wall":
                    return BuildingBack;
                case Floor:
                case "Stair":
                    return Floor;
                case "Barrier":
                    return ObjectFront;
                case "Spawn":
                case "EnemySpawn":
                case "NPCSpawn":
                case "PlayerSpawn":
                case "Route":
                case "CameraTarget":
                case Debug:
                    return Debug;
                case Foreground:
                    return Foreground;
                case Effect:
                    return Effect;
                case Weather:
                    return Weather;
                case "Equipment":
                case "Furniture":
                case "Decoration":
                default:
                    return ObjectBack;
            }
        }

        /// <summary>
        /// Only Barrier gets order 100; every other category, listed or not, returns 0.
        /// </summary>
        public static int GetDefaultStageOrder(string category)
        {
            switch (category)
            {
                case "Barrier":
                    return 100;
                case "Spawn":
                case "EnemySpawn":
                case "NPCSpawn":
                case "PlayerSpawn":
                case "Route":
                case Debug:
                    return 0;
                default:
                    return 0;
            }
        }
    }
}
