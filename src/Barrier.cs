/*
 * Builds and runs one barrier in the scene, plus the world-space HP bar it shows. Create assembles
 * a placeholder box, a disabled trigger collider, hitboxes, audio, the bound artwork and the HP
 * bar, then applies the starting state. Every HP change from TakeDamage, RepairTo and SetMaximumHp
 * ends in ApplyState. ApplyState drives the normal artwork, the fallback sprite, the destroyed
 * artwork, the barrier hitbox and the HP bar from the single IsDestroyed test. Each artwork
 * renderer's visibility is recorded once at bind time, so a barrier that is destroyed and then
 * repaired shows only what was shown at first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    public sealed class Barrier : MonoBehaviour
    {
        /// <summary>
        /// One entry per normal-artwork renderer under the visual root. Each entry keeps that
        /// renderer's visibility from bind time.
        /// </summary>
        private readonly List<NormalVisualState> normalVisuals = new List<NormalVisualState>();
        private SpriteRenderer spriteRenderer;
        private SpriteRenderer destroyedRenderer;
        private HitboxController hitboxes;
        private WorldHpBar hpBar;
        private DefenseObjectAudioPlayer audioPlayer;
        /// <summary>
        /// Recorded in Awake. When the stage uses a prefab, Create has already disabled the box
        /// renderer, so this is false and the placeholder box stays hidden for good.
        /// </summary>
        private bool spriteRendererInitiallyEnabled;
        /// <summary>
        /// Static, so each barrier id is warned about at most once per run, across all barrier
        /// instances and rebuilds.
        /// </summary>
        private static readonly HashSet<string> ReportedMissingDestroyedVisuals = new HashSet<string>();
        private static readonly HashSet<string> ReportedMissingNormalVisuals = new HashSet<string>();

        public string BarrierId { get; private set; }

        public int MaxHp { get; private set; }

        public int CurrentHp { get; private set; }

        public bool IsFinalBarrier { get; private set; }

        public string DisplayName { get; private set; }

        /// <summary>
        /// Derived from HP only, so any path that raises CurrentHp above zero also revives the
        /// barrier.
        /// </summary>
        public bool IsDestroyed
        {
            get { return CurrentHp <= 0; }
        }

        public int FloorId { get; private set; } = 1;

        public StageBarrierRouteSide RouteSide { get; private set; }

        public int RouteOrder { get; private set; }

        public static Barrier Create(
            Transform parent,
            string name,
            string barrierId,
            Vector2 position,
            bool isFinalBarrier,
            int maxHp,
            int currentHp,
            Transform visualRoot,
            SpriteRenderer destroyedVisual,
            int floorId,
            StageBarrierRouteSide routeSide,
            int routeOrder)
        {
            // The colour and size only affect the placeholder box, which is hidden when a stage
            // prefab provides the art.
            Color color = isFinalBarrier
                ? new Color(1f, 0.35f, 0.25f)
                : new Color(0.75f, 0.65f, 0.45f);
            GameScaleSettings scale = GameScaleSettingsDatabase.Settings;
            Vector2 size = isFinalBarrier
                ? new Vector2(scale.finalBarrierWidthUnits, scale.finalBarrierHeightUnits)
                : new Vector2(scale.normalBarrierWidthUnits, scale.normalBarrierHeightUnits);
            GameObject barrierObject = PlaceholderArt.CreateBox(name, position, size, color);
            if (StageRuntime.Active != null && StageRuntime.Active.UsesStagePrefab)
            {
                SpriteRenderer renderer = barrierObject.GetComponent<SpriteRenderer>();
                if (renderer != null)
                {
                    renderer.enabled = false;
                }
            }
            barrierObject.transform.SetParent(parent, true);
            BoxCollider2D collider = barrierObject.AddComponent<BoxCollider2D>();
            collider.isTrigger = true;
            // The collider is created disabled. Barrier hit detection goes through the hitboxes
            // attached just below, which ApplyState switches.
            collider.enabled = false;

            HitboxController hitboxes = HitboxController.AttachBarrier(barrierObject, isFinalBarrier);

            // On an active object, AddComponent runs Awake immediately. The box's SpriteRenderer
            // and its enabled flag are therefore captured before ApplyState first uses them.
            Barrier barrier = barrierObject.AddComponent<Barrier>();
            // BarrierId must be set before BindVisuals, because the missing-visual warnings use it
            // as their key.
            barrier.BarrierId = barrierId;
            barrier.MaxHp = maxHp;
            // Saved HP is kept within range. For example, with maxHp 100, a currentHp of 130
            // becomes 100, and -5 becomes 0 and starts the barrier destroyed.
            barrier.CurrentHp = Mathf.Clamp(currentHp, 0, maxHp);
            barrier.IsFinalBarrier = isFinalBarrier;
            barrier.FloorId = Mathf.Max(1, floorId);
            barrier.DisplayName = name;
            barrier.RouteSide = routeSide;
            barrier.RouteOrder = Mathf.Max(0, routeOrder);
            barrier.hitboxes = hitboxes;
            barrier.audioPlayer = DefenseObjectAudioPlayer.Create(barrierObject, DefenseObjectAudioKind.Barrier);
            barrier.BindVisuals(visualRoot, destroyedVisual);
            // This runs after BindVisuals because the bar's placement reads the normal visuals
            // that were just collected.
            barrier.hpBar = WorldHpBar.Create(barrierObject.transform, barrier.FindHpBarPosition(position), "HpBar");
            // Applies the starting HP at once, so a barrier restored at 0 HP appears destroyed
            // with its hitbox off and its bar hidden.
            barrier.ApplyState();
            return barrier;
        }

        private void Awake()
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
            spriteRendererInitiallyEnabled = spriteRenderer != null && spriteRenderer.enabled;
            // The HP bar sprites use the same layer name with sorting orders 1200 and 1201.
            RenderLayerUtility.Apply(spriteRenderer, "ObjectFront", 100);
        }

        public void TakeDamage(int damage)
        {
            // Ignoring hits on a destroyed barrier means the destroyed sound plays only once.
            if (IsDestroyed)
            {
                return;
            }

            int previousHp = CurrentHp;
            CurrentHp = Mathf.Max(0, CurrentHp - damage);
            ApplyState();
            // No sound plays when HP did not fall. For example, a damage of 0 leaves 40 HP at 40.
            if (CurrentHp >= previousHp)
            {
                return;
            }

            if (IsDestroyed)
            {
                // The destroyed sound replaces the damage sound on the hit that reaches 0.
                audioPlayer?.PlayDestroyed();
            }
            else
            {
                audioPlayer?.PlayDamage();
            }
        }

        /// <summary>
        /// Returns true only when HP actually changed. This lets callers batch the sound.
        /// </summary>
        public bool RepairTo(int targetHp, bool playAudio = true)
        {
            // A repair never lowers HP. With MaxHp 100, current 60 and target 40 keep 60 and
            // return false. Current 0 and target 50 give 50, which also revives the barrier.
            int clamped = Mathf.Clamp(Mathf.Max(CurrentHp, targetHp), 0, MaxHp);
            if (clamped == CurrentHp)
            {
                return false;
            }

            CurrentHp = clamped;
            ApplyState();
            if (playAudio)
            {
                audioPlayer?.PlayRepair();
            }
            return true;
        }

        public void SetMaximumHp(int maximumHp, bool refill)
        {
            // The maximum is at least 1. Without refill, current HP is clamped down: max 80 with
            // current 90 gives 80. A barrier at 0 stays destroyed.
            MaxHp = Mathf.Max(1, maximumHp);
            CurrentHp = refill ? MaxHp : Mathf.Clamp(CurrentHp, 0, MaxHp);
            ApplyState();
        }

        public void PlayRepairAudio()
        {
            audioPlayer?.PlayRepair();
        }

        public void PlayUpgradeAudio()
        {
            audioPlayer?.PlayUpgrade();
        }

        public BarrierStateSaveData CaptureState()
        {
            // isDestroyed is derived from current HP at capture time rather than stored
            // separately.
            return new BarrierStateSaveData
            {
                barrierId = BarrierId,
                currentHp = CurrentHp,
                maxHp = MaxHp,
                isDestroyed = IsDestroyed
            };
        }

        private void BindVisuals(Transform visualRoot, SpriteRenderer explicitDestroyedVisual)
        {
            // The explicit destroyed renderer is excluded from the normal list below, so it is
            // never shown or hidden as normal artwork.
            destroyedRenderer = explicitDestroyedVisual;
            normalVisuals.Clear();

            if (visualRoot != null)
            {
                // The true argument includes inactive children, so artwork hidden at authoring
                // time is still tracked, and kept hidden, by its snapshot.
                SpriteRenderer[] renderers = visualRoot.GetComponentsInChildren<SpriteRenderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    SpriteRenderer renderer = renderers[i];
                    if (renderer == null || renderer == destroyedRenderer)
                    {
                        continue;
                    }

                    normalVisuals.Add(new NormalVisualState(renderer));
                }
            }

            // HashSet.Add returns false for an id already reported, which limits each warning to
            // once per barrier id.
            if (destroyedRenderer == null && ReportedMissingDestroyedVisuals.Add(BarrierId))
            {
                string stageId = StageRuntime.Active != null ? StageRuntime.Active.StageId : "<fallback>";
                Debug.LogWarning("Barrier destroyed visual is missing: StageID=" + stageId + ", BarrierID=" + BarrierId);
            }
            if (normalVisuals.Count == 0 && ReportedMissingNormalVisuals.Add(BarrierId))
            {
                string stageId = StageRuntime.Active != null ? StageRuntime.Active.StageId : "<fallback>";
                Debug.LogWarning("Barrier normal visual is missing: StageID=" + stageId + ", BarrierID=" + BarrierId);
            }
        }

        /// <summary>
        /// Places the bar 0.18 units above the top of the combined bounds of the normal sprites
        /// that were visible at bind time, centred horizontally. Renderers that were hidden or have
        /// no sprite are skipped. If none qualify, the bar goes 1.15 units above the given
        /// position. z always comes from the barrier's transform.
        /// </summary>
        private Vector3 FindHpBarPosition(Vector2 fallbackPosition)
        {
            bool found = false;
            Bounds bounds = default(Bounds);
            foreach (NormalVisualState state in normalVisuals)
            {
                if (!state.WasVisible || state.Renderer == null || state.Renderer.sprite == null)
                {
                    continue;
                }

                if (!found)
                {
                    // The first qualifying renderer seeds the bounds, because default(Bounds)
                    // would pull the union toward the origin.
                    bounds = state.Renderer.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(state.Renderer.bounds);
                }
            }
            if (!found)
            {
                return new Vector3(fallbackPosition.x, fallbackPosition.y + 1.15f, transform.position.z);
            }
            return new Vector3(bounds.center.x, bounds.max.y + 0.18f, transform.position.z);
        }

        private void ApplyState()
        {
            foreach (NormalVisualState state in normalVisuals)
            {
                // Each normal visual shows only if it was visible at bind time and the barrier is
                // alive.
                state.Apply(!IsDestroyed);
            }
            if (spriteRenderer != null)
            {
                spriteRenderer.enabled = spriteRendererInitiallyEnabled && !IsDestroyed;
            }
            if (destroyedRenderer != null)
            {
                // Both the object and the renderer are toggled, so the destroyed art appears even
                // if it was authored inactive or disabled.
                destroyedRenderer.gameObject.SetActive(IsDestroyed);
                destroyedRenderer.enabled = IsDestroyed;
            }
            hitboxes?.SetColliderActive(HitboxKind.Barrier, !IsDestroyed);
            // The bar hides itself while destroyed and updates its fill otherwise.
            hpBar?.SetValue(CurrentHp, MaxHp, !IsDestroyed);
        }

        /// <summary>
        /// A bind-time snapshot of one renderer's activeSelf and enabled flags. Apply combines
        /// these flags with the barrier's alive state.
        /// </summary>
        private sealed class NormalVisualState
        {
            private readonly bool activeSelf;
            private readonly bool enabled;

            public SpriteRenderer Renderer { get; }

            public bool WasVisible
            {
                get { return activeSelf && enabled; }
            }

            public NormalVisualState(SpriteRenderer renderer)
            {
                Renderer = renderer;
                activeSelf = renderer.gameObject.activeSelf;
                enabled = renderer.enabled;
            }

            public void Apply(bool show)
            {
                // Guards against a renderer that was destroyed after binding.
                if (Renderer == null)
                {
                    return;
                }
                Renderer.gameObject.SetActive(show && activeSelf);
                Renderer.enabled = show && enabled;
            }
        }
    }

    /// <summary>
    /// A two-sprite HP bar: a black background and a fill that is resized and shifted to track the
    /// HP ratio.
    /// </summary>
    internal sealed class WorldHpBar : MonoBehaviour
    {
        private const float Width = 1.0f;
        private const float Height = 0.10f;
        private const float FillHeight = 0.068f;
        private const int BackgroundOrder = 1200;
        private const int FillOrder = 1201;
        private const string UnlitShaderName = "Universal Render Pipeline/2D/Sprite-Unlit-Default";
        private static readonly Color FillColor = new Color(0.62745098f, 1f, 0.23529412f, 1f);
        /// <summary>
        /// Created lazily and shared by every bar.
        /// </summary>
        private static Material unlitMaterial;
        private SpriteRenderer backgroundRenderer;
        private SpriteRenderer fillRenderer;

        public static WorldHpBar Create(Transform parent, Vector3 worldPosition, string rootName = "HpBar")
        {
            GameObject root = new GameObject(rootName);
            root.transform.SetParent(parent, true);
            // The world position is set after parenting, so the bar lands exactly at the computed
            // point whatever the parent's transform.
            root.transform.position = worldPosition;

            GameObject background = CreateRenderer(
                root.transform,
                "Background",
                Color.black,
                Width,
                Height,
                BackgroundOrder);
            GameObject fill = CreateRenderer(
                root.transform,
                "Fill",
                FillColor,
                Width,
                FillHeight,
                FillOrder);

            WorldHpBar bar = root.AddComponent<WorldHpBar>();
            bar.backgroundRenderer = background.GetComponent<SpriteRenderer>();
            bar.fillRenderer = fill.GetComponent<SpriteRenderer>();
            return bar;
        }

        public void SetValue(int currentHp, int maxHp, bool visible)
        {
            // Deactivating the root hides both the background and the fill. Fill updates are
            // skipped while hidden.
            gameObject.SetActive(visible);
            if (!visible || fillRenderer == null)
            {
                return;
            }

            // A maxHp of 0 or less shows an empty bar instead of dividing by zero.
            float ratio = maxHp > 0 ? Mathf.Clamp01(currentHp / (float)maxHp) : 0f;
            fillRenderer.transform.localScale = new Vector3(Width * ratio, FillHeight, 1f);
            // Shifts the fill left by half its missing width so the left end stays fixed. At
            // 25/100, the ratio is 0.25, the scale x is 0.25 and the offset is -1 × 0.75 × 0.5 =
            // -0.375. The -0.01 z places the fill in front of the background.
            fillRenderer.transform.localPosition = new Vector3(-Width * (1f - ratio) * 0.5f, 0f, -0.01f);
        }

        private static GameObject CreateRenderer(
            Transform parent,
            string name,
            Color color,
            float width,
            float height,
            int order)
        {
            GameObject gameObject = new GameObject(name);
            gameObject.transform.SetParent(parent, false);
            // Each child's size comes entirely from its local scale.
            gameObject.transform.localScale = new Vector3(width, height, 1f);

            SpriteRenderer renderer = gameObject.AddComponent<SpriteRenderer>();
            renderer.sprite = PlaceholderArt.SquareSprite;
            renderer.color = color;
            renderer.enabled = true;
            Material material = GetUnlitMaterial();
            // If the unlit shader cannot be found, the renderer keeps its default material.
            if (material != null)
            {
                renderer.sharedMaterial = material;
            }
            RenderLayerUtility.Apply(renderer, "ObjectFront", order);
            return gameObject;
        }

        private static Material GetUnlitMaterial()
        {
            if (unlitMaterial != null)
            {
                return unlitMaterial;
            }
            // A failed lookup is not cached, so later bars try again.
            Shader shader = Shader.Find(UnlitShaderName);
            if (shader == null)
            {
                return null;
            }
            unlitMaterial = new Material(shader);
            unlitMaterial.name = "WorldHpBar_Unlit_Runtime";
            // HideAndDontSave keeps this runtime material out of saved scenes and assets.
            unlitMaterial.hideFlags = HideFlags.HideAndDontSave;
            return unlitMaterial;
        }
    }
}
