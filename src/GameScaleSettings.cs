/*
 * Holds the tunable display scales, the camera size, the floor, door and barrier sizes in world
 * units, and a set of debug-drawing flags, as a serializable class that GameScaleSettingsDatabase
 * reads from and writes to JSON.
 */
using System;
using UnityEngine;

namespace ZombieDefense
{
    /// <summary>
    /// Serializable so JsonUtility can write and read the public fields. The const PixelsPerUnit is
    /// not an instance field, so it is not stored.
    /// </summary>
    [Serializable]
    public sealed class GameScaleSettings
    {
        /// <summary>
        /// Also returned by GameScaleSettingsDatabase.PixelsPerUnit.
        /// </summary>
        public const float PixelsPerUnit = 16f;

        public float playerDisplayScale = 1f;
        public float npcDisplayScale = 1f;
        public float zombieDisplayScale = 1f;
        public float weaponDisplayScale = 1f;
        public float buildingDisplayScale = 1f;
        public float furnitureDisplayScale = 1f;
        public float cameraOrthographicSize = 10f;
        /// <summary>
        /// World Y of floor 1; GameScaleSettingsDatabase.GetFloorY adds floorHeightUnits for each
        /// floor above it. This is the one size here that the database does not clamp.
        /// </summary>
        public float floorBaseY = -2.4f;
        public float floorHeightUnits = 6.5f;
        public float floorThicknessUnits = 0.75f;
        public float doorWidthUnits = 2f;
        public float doorHeightUnits = 3.75f;
        public float normalBarrierWidthUnits = 2.5f;
        public float normalBarrierHeightUnits = 2f;
        public float finalBarrierWidthUnits = 3.5f;
        public float finalBarrierHeightUnits = 3f;
        public bool showCharacterFootOrigin;
        public bool showCharacterBounds;
        public bool showFloorLines;
        public bool showFloorHeights;
        public bool showDoorBounds;
        public bool showBuildingBounds;
        public bool showCameraBounds;
        public bool showStageMoveRanges = true;
        public bool showEnemySpawns = true;
        public bool showNpcSlots = true;
        public bool showPlayerSpawn = true;
        public bool showStageRoutes = true;
        public bool showBarrierPoints = true;
        public bool showCommunicationPoint = true;
        public bool showTransitions = true;

        /// <summary>
        /// Any kind other than Npc or Zombie uses the player scale. The 0.01 floor keeps a zero or
        /// negative scale away from callers even when the settings were never sanitized.
        /// </summary>
        public float GetCharacterScale(CharacterVisualKind kind)
        {
            switch (kind)
            {
                case CharacterVisualKind.Npc:
                    return Mathf.Max(0.01f, npcDisplayScale);
                case CharacterVisualKind.Zombie:
                    return Mathf.Max(0.01f, zombieDisplayScale);
                default:
                    return Mathf.Max(0.01f, playerDisplayScale);
            }
        }
    }
}
