/*
 * CreateVisuals reads the default StageVisualConfig and builds a vertical box that spans from the
 * first floor to the top floor. It then places each configured sprite under a named child of the
 * world root, or under the root itself when that child is absent. CreateContained does the
 * placement: it scales each sprite uniformly to fit its box and centers the drawn bounds on the
 * target point. The base frame also gets a tint material that is created once and shared across
 * calls.
 */
using UnityEngine;

namespace ZombieDefense
{
    /// <summary>
    /// Builds the backdrop and base sprites under the world root, each scaled to fit
    /// inside a box.
    /// </summary>
    public static class StageVisualRuntime
    {
        /// <summary>
        /// A single shared instance. Every ApplyAlphaTint call overwrites its color, so all
        /// renderers using it show the most recent color.
        /// </summary>
        private static Material alphaTintMaterial;

        public static bool CreateVisuals(
            Transform worldRoot,
            int floorCount)
        {
            StageVisualConfig config = StageVisualConfigDatabase.Default;
            if (config == null || worldRoot == null)
                return false;

            GameScaleSettings settings = GameScaleSettingsDatabase.Settings;
            float floorOneY = BarrierManager.GetFloorY(1);
            float highestFloorY = BarrierManager.GetFloorY(floorCount);
            // The box covers the floor span plus 7 units and never drops below 7. If floor 1 is at
            // y 0 and the top floor at y 8, the height is 15 and the center y is 0 + 7.5 - 2 =
            // 5.5.
            float stackHeight = Mathf.Max(
                7f,
                (highestFloorY - floorOneY) + 7f);
            float stackCenterY = floorOneY + (stackHeight * 0.5f) - 2f;

            // The backdrops are 20 units wide and the base is 13, both multiplied by
            // buildingDisplayScale. Both share the stack height.
            Vector2 wideSize = new Vector2(
                20f * settings.buildingDisplayScale,
                stackHeight);
            Vector2 buildingSize = new Vector2(
                13f * settings.buildingDisplayScale,
                stackHeight);

            Transform farBackgroundParent = FindOrFallback(
                worldRoot,
                "Background/FarBackground");
            Transform middleBackgroundParent = FindOrFallback(
                worldRoot,
                "Background/MidBackground");
            Transform exteriorParent = FindOrFallback(
                worldRoot,
                "Background/BuildingExterior");

            // Compound |= always evaluates its right side, so every sprite is created even after
            // one has already succeeded. The method returns true when at least one object was
            // made.
            bool changed = false;
            changed |= CreateContained(
                "Far Background",
                config.FarBackground,
                farBackgroundParent,
                new Vector2(0f, stackCenterY),
                wideSize,
                "FarBackground",
                0) != null;
            changed |= CreateContained(
                "Middle Background",
                config.MiddleBackground,
                middleBackgroundParent,
                new Vector2(0f, stackCenterY),
                wideSize,
                "Background",
                0) != null;

            // Each side building is 28% of the backdrop width and sits 28% of that width either
            // side of center. At scale 1 that means 5.6 units wide at x equal to plus or minus
            // 5.6.
            float sideSize = wideSize.x * 0.28f;
            changed |= CreateContained(
                "Building Background A",
                config.BuildingBackgroundA,
                middleBackgroundParent,
                new Vector2(-wideSize.x * 0.28f, stackCenterY),
                new Vector2(sideSize, stackHeight),
                "Background",
                100) != null;
            changed |= CreateContained(
                "Building Background B",
                config.BuildingBackgroundB,
                middleBackgroundParent,
                new Vector2(wideSize.x * 0.28f, stackCenterY),
                new Vector2(sideSize, stackHeight),
                "Background",
                100) != null;
            // The moon fits a 3.2 unit square placed 34% of the width to the left and 32% of the
            // height above the stack center.
            changed |= CreateContained(
                "Moon",
                config.Moon,
                farBackgroundParent,
                new Vector2(
                    -wideSize.x * 0.34f,
                    stackCenterY + (stackHeight * 0.32f)),
                new Vector2(3.2f, 3.2f),
                "FarBackground",
                100) != null;

            changed |= CreateContained(
                "Base Interior",
                config.BaseInterior,
                exteriorParent,
                new Vector2(0f, stackCenterY),
                buildingSize,
                "BuildingBack",
                0) != null;

            // The frame shares the interior's layer and box but uses order 100, so it draws above
            // the interior at order 0.
            GameObject frame = CreateContained(
                "Base Frame",
                config.BaseFrame,
                exteriorParent,
                new Vector2(0f, stackCenterY),
                buildingSize,
                "BuildingBack",
                100);
            if (frame != null)
            {
                ApplyAlphaTint(
                    frame.GetComponent<SpriteRenderer>(),
                    config.BaseFrameColor);
                changed = true;
            }

            return changed;
        }

        private static void ApplyAlphaTint(
            SpriteRenderer renderer,
            Color color)
        {
            if (renderer == null)
                return;

            // The shader is looked up on every call. When it is missing, the renderer keeps its
            // default material and is simply reset to white, so BaseFrameColor is not applied.
            Shader shader = Resources.Load<Shader>(
                "Materials/AlphaTintSprite");
            if (shader == null)
            {
                renderer.color = Color.white;
                return;
            }

            // Unity's null check also treats a destroyed material as null, so in that case a new
            // one is created.
            if (alphaTintMaterial == null)
            {
                alphaTintMaterial = new Material(shader)
                {
                    name = "Stage Alpha Tint (Runtime)"
                };
            }

            alphaTintMaterial.color = color;
            renderer.sharedMaterial = alphaTintMaterial;
        }

        private static GameObject CreateContained(
            string name,
            Sprite sprite,
            Transform parent,
            Vector2 position,
            Vector2 maximumSize,
            string sortingLayer,
            int sortingOrder)
        {
            if (sprite == null)
                return null;

            GameObject target = new GameObject(name);
            // Passing true keeps the world position, and the next line then sets that position in
            // world space. A Vector2 places the object at z 0.
            target.transform.SetParent(parent, true);
            target.transform.position = position;

            SpriteRenderer renderer = target.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            RenderLayerUtility.Apply(renderer, sortingLayer, sortingOrder);
            HitboxLayerUtility.ApplyLayer(target, HitboxLayerUtility.IgnoreRaycast);

            // The bounds are measured at unit scale. The smaller of the two ratios keeps the
            // aspect ratio, so a 10 by 5 sprite in a 20 by 7 box gets scale min(2, 1.4) = 1.4 and
            // ends up 14 by 7.
            Vector3 size = sprite.bounds.size;
            if (size.x > 0f && size.y > 0f)
            {
                float scale = Mathf.Min(
                    maximumSize.x / size.x,
                    maximumSize.y / size.y);
                target.transform.localScale = new Vector3(
                    scale,
                    scale,
                    1f);
            }

            // A sprite's pivot does not have to be at its center. This shift moves the scaled
            // bounds so their center lands on the requested point.
            Vector3 offset = (Vector3)position - renderer.bounds.center;
            target.transform.position += offset;
            return target;
        }

        private static Transform FindOrFallback(
            Transform root,
            string path)
        {
            // Transform.Find with a slash-separated path searches through children. On a miss, the
            // sprite is attached directly to the root.
            Transform value = root.Find(path);
            return value != null ? value : root;
        }
    }
}
