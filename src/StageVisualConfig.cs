/*
 * Asset that holds every sprite the stage needs: far and middle backdrops, two side buildings, the
 * moon, the base frame and interior, gameplay props and furniture. It also holds the color used to
 * tint the base frame. The values are set in the inspector and exposed through read-only
 * properties. StageVisualRuntime reads the backdrop, moon, base sprites and frame color through
 * StageVisualConfigDatabase.Default.
 */
using UnityEngine;

namespace ZombieDefense
{
    [CreateAssetMenu(
        fileName = "StageVisualConfig",
        menuName = "Zombie Defense/Stage Visual Config")]
    public sealed class StageVisualConfig : ScriptableObject
    {
        [Header("Background")]
        [SerializeField] private Sprite farBackground;
        [SerializeField] private Sprite middleBackground;
        [SerializeField] private Sprite buildingBackgroundA;
        [SerializeField] private Sprite buildingBackgroundB;
        [SerializeField] private Sprite moon;

        [Header("Base")]
        [SerializeField] private Sprite baseFrame;
        /// <summary>
        /// The default is a mid grey with full alpha. StageVisualRuntime applies it through the
        /// alpha-tint material, and only when that shader can be loaded.
        /// </summary>
        [SerializeField] private Color baseFrameColor = new Color(
            0.42f,
            0.46f,
            0.50f,
            1f);
        [SerializeField] private Sprite baseInterior;

        [Header("Gameplay")]
        [SerializeField] private Sprite barrierLv1;
        [SerializeField] private Sprite communicationEquipment;
        [SerializeField] private Sprite door;

        [Header("Furniture")]
        [SerializeField] private Sprite desk;
        [SerializeField] private Sprite television;
        [SerializeField] private Sprite sideTableLamp;
        [SerializeField] private Sprite interiorLight;

        /// <summary>
        /// These getters return the serialized values exactly as set, so any slot left unassigned
        /// comes back as null. CreateVisuals then skips that sprite.
        /// </summary>
        public Sprite FarBackground => farBackground;
        public Sprite MiddleBackground => middleBackground;
        public Sprite BuildingBackgroundA => buildingBackgroundA;
        public Sprite BuildingBackgroundB => buildingBackgroundB;
        public Sprite Moon => moon;
        public Sprite BaseFrame => baseFrame;
        public Sprite BaseInterior => baseInterior;
        public Color BaseFrameColor => baseFrameColor;
        public Sprite BarrierLv1 => barrierLv1;
        public Sprite CommunicationEquipment => communicationEquipment;
        public Sprite Door => door;
        public Sprite Desk => desk;
        public Sprite Television => television;
        public Sprite SideTableLamp => sideTableLamp;
        public Sprite InteriorLight => interiorLight;
    }
}
