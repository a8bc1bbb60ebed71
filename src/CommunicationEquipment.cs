/*
 * Runs the defended communication equipment: it keeps its hit points, swaps between an intact and
 * a broken visual, drives a world HP bar, and plays sounds through a DefenseObjectAudioPlayer.
 * Create is the only setup path and has to run in its fixed order, because the HP bar position is
 * read from the visuals built just before it. After that, TakeDamage is the single entry for
 * change. It either starts a short hit flash or, on reaching zero, switches to the broken visual,
 * turns off the hitboxes and ends the game through GameManager.
 */
using System.Collections;
using UnityEngine;

namespace ZombieDefense
{
    public sealed class CommunicationEquipment : MonoBehaviour
    {
        /// <summary>
        /// Upper bound for the starting HP clamp in Create; every instance gets this as its
        /// maximum.
        /// </summary>
        public const int DefaultMaximumHp = 400;
        /// <summary>
        /// Tint the hit flash returns to; it is captured from the normal renderer in EnsureVisuals.
        /// </summary>
        Color normalColor = Color.white;
        SpriteRenderer normalRenderer;
        SpriteRenderer brokenRenderer;
        HitboxController hitboxes;
        WorldHpBar hpBar;
        DefenseObjectAudioPlayer audioPlayer;
        /// <summary>
        /// Running flash, kept so a new hit can stop it before starting another.
        /// </summary>
        Coroutine hitFlashRoutine;
        public int MaximumHp { get; private set; }
        public int CurrentHp { get; private set; }
        public bool IsDestroyed => CurrentHp <= 0;

        public static CommunicationEquipment Create(Transform parent, Vector2 position, int currentHp, SpriteRenderer normalVisual, SpriteRenderer brokenVisual)
        {
            // Keeps the world position while reparenting, then sets the exact position anyway.
            var owner = new GameObject("Communication Equipment Runtime");
            owner.transform.SetParent(parent, true);
            owner.transform.position = position;
            HitboxLayerUtility.ApplyLayer(owner, "Equipment");
            var equipment = owner.AddComponent<CommunicationEquipment>();
            equipment.MaximumHp = DefaultMaximumHp;
            // A new instance never starts destroyed: 0 becomes 1 and 500 becomes 400.
            equipment.CurrentHp = Mathf.Clamp(currentHp, 1, equipment.MaximumHp);
            equipment.audioPlayer = DefenseObjectAudioPlayer.Create(owner, DefenseObjectAudioKind.Communication);
            equipment.normalRenderer = normalVisual;
            equipment.brokenRenderer = brokenVisual;
            // Must run before the HP bar is created, because FindHpBarPosition reads the renderer
            // bounds.
            equipment.EnsureVisuals();
            equipment.hpBar = WorldHpBar.Create(owner.transform, equipment.FindHpBarPosition(position), "CommunicationEquipmentHPBar");
            equipment.hitboxes = HitboxController.AttachEquipment(owner);
            // Shows exactly one of the two visuals for the starting HP and fills the bar.
            equipment.ApplyVisualState();
            return equipment;
        }

        public void TakeDamage(int damage)
        {
            // Once HP is zero, later hits do nothing, so the destroyed sound and GameOver fire
            // only once. Zero or negative damage is ignored. Example: 400 HP takes 450 damage, is
            // clamped to 0 and is destroyed.
            if (IsDestroyed || damage <= 0) return;
            CurrentHp = Mathf.Max(0, CurrentHp - damage);
            UpdateHpBar();
            if (IsDestroyed)
            {
                audioPlayer?.PlayDestroyed();
                ApplyVisualState();
                hitboxes?.DisableAll();
                GameManager.Instance?.GameOver("通信設備が破壊されました");
            }
            else
            {
                audioPlayer?.PlayDamage();
                // Stops an earlier flash so its delayed colour restore cannot overlap the new
                // flash.
                if (hitFlashRoutine != null) StopCoroutine(hitFlashRoutine);
                hitFlashRoutine = StartCoroutine(PlayHitFlash());
            }
        }

        public void PlayUpgradeAudio()
        {
            audioPlayer?.PlayUpgrade();
        }

        void EnsureVisuals()
        {
            if (normalRenderer == null)
            {
                var visual = PlaceholderArt.CreateBox("Communication Equipment Visual", transform.position + Vector3.up * 1.2f, new Vector2(2f, 2.4f), new Color(0.2f, 0.75f, 0.95f));
                visual.transform.SetParent(transform, true);
                normalRenderer = visual.GetComponent<SpriteRenderer>();
                RenderLayerUtility.Apply(normalRenderer, "ObjectBack", 100);
            }
            if (brokenRenderer == null)
            {
                var visual = PlaceholderArt.CreateBox("Communication Equipment Broken Visual", transform.position + Vector3.up * 0.7f, new Vector2(2f, 1.4f), new Color(0.25f, 0.25f, 0.25f));
                visual.transform.SetParent(transform, true);
                brokenRenderer = visual.GetComponent<SpriteRenderer>();
                RenderLayerUtility.Apply(brokenRenderer, "ObjectBack", 100);
            }
            // With a supplied renderer, its own colour becomes the restore tint. Otherwise the
            // placeholder's blue is used.
            normalColor = normalRenderer != null ? normalRenderer.color : Color.white;
        }

        Vector3 FindHpBarPosition(Vector2 fallbackPosition)
        {
            // Falls back to the broken visual for bounds when no normal renderer exists.
            var visual = normalRenderer != null ? normalRenderer : brokenRenderer;
            if (visual != null && visual.sprite != null)
            {
                var bounds = visual.bounds;
                // Centres the bar horizontally, 0.18 units above the sprite top, and keeps the
                // owner's z.
                return new Vector3(bounds.center.x, bounds.max.y + 0.18f, transform.position.z);
            }
            // Without a sprite there are no usable bounds, so the bar sits 1.65 units above the
            // spawn point.
            return new Vector3(fallbackPosition.x, fallbackPosition.y + 1.65f, transform.position.z);
        }

        void ApplyVisualState()
        {
            if (normalRenderer != null)
            {
                // Both the object and the renderer are toggled, so the state holds even if only
                // one of them was changed elsewhere.
                normalRenderer.gameObject.SetActive(!IsDestroyed);
                normalRenderer.enabled = !IsDestroyed;
                // Resets any leftover flash tint.
                normalRenderer.color = normalColor;
            }
            if (brokenRenderer != null)
            {
                brokenRenderer.gameObject.SetActive(IsDestroyed);
                brokenRenderer.enabled = IsDestroyed;
            }
            UpdateHpBar();
        }

        void UpdateHpBar()
        {
            hpBar?.SetValue(CurrentHp, MaximumHp, true);
        }

        IEnumerator PlayHitFlash()
        {
            if (normalRenderer != null)
            {
                // Red tint that keeps the original alpha.
                normalRenderer.color = new Color(1f, 0.45f, 0.45f, normalColor.a);
            }
            yield return new WaitForSeconds(0.08f);
            // Skips the restore when the hit already destroyed the equipment, because the normal
            // visual is hidden then.
            if (!IsDestroyed && normalRenderer != null)
            {
                normalRenderer.color = normalColor;
            }
            hitFlashRoutine = null;
        }
    }
}
