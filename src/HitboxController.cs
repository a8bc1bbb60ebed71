/*
 * Creates and tracks the 2D trigger colliders for characters, barriers and the equipment, one per
 * HitboxKind. Each attach entry reuses or adds the controller, stores what it is and picks a
 * profile from HitboxDatabase. It then either generates child boxes from the profile or, for
 * characters with prefab bindings, adopts the prefab's own colliders. Every collider gets a
 * HitboxReference that points back to this controller and names its kind, and it is recorded in
 * the colliders map. All the toggling methods work through that map. Refresh and RefreshAll
 * rebuild from whatever profiles the database holds at the time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    public sealed class HitboxController : MonoBehaviour
    {
        /// <summary>
        /// One collider per kind. Kinds that were disabled in the profile, or not bound, are
        /// absent, and toggling them does nothing.
        /// </summary>
        readonly Dictionary<HitboxKind, Collider2D> colliders = new Dictionary<HitboxKind, Collider2D>();
        HitboxProfile profile;
        CharacterVisualKind characterKind;
        EnemyType enemyType;
        /// <summary>
        /// Decides which rebuild path Refresh takes. simpleKind and simpleLayer are only used when
        /// it is false.
        /// </summary>
        bool isCharacter;
        CharacterPrefabBindings prefabBindings;
        HitboxKind simpleKind;
        string simpleLayer;

        public string ProfileId => profile == null ? string.Empty : profile.id;

        public static HitboxController AttachCharacter(GameObject owner, CharacterVisualKind kind, EnemyType enemyType, CharacterPrefabBindings bindings = null)
        {
            // Reuses an existing controller, so attaching twice rebuilds instead of stacking
            // components. The check uses Unity's ==, which ?? skips, so the editor's placeholder
            // for a missing component counts as none.
            var controller = owner.GetComponent<HitboxController>();
            if (controller == null) controller = owner.AddComponent<HitboxController>();
            controller.isCharacter = true;
            controller.characterKind = kind;
            controller.enemyType = enemyType;
            var profileId = HitboxDatabase.GetCharacterProfileId(kind, enemyType);
            controller.profile = HitboxDatabase.GetProfile(profileId);
            controller.prefabBindings = bindings;
            // Prefab bindings take priority over generated boxes.
            if (bindings != null) controller.BindPrefabCharacter();
            else controller.RebuildCharacter();
            return controller;
        }

        public static HitboxController AttachBarrier(GameObject owner, bool isFinal)
        {
            var controller = owner.GetComponent<HitboxController>();
            if (controller == null) controller = owner.AddComponent<HitboxController>();
            controller.isCharacter = false;
            controller.simpleKind = HitboxKind.Barrier;
            controller.simpleLayer = "Barrier";
            // Final barriers get their own profile id, so they can have a larger default box.
            controller.profile = HitboxDatabase.GetProfile(isFinal ? "FinalBarrier" : "Barrier");
            controller.RebuildSimple();
            return controller;
        }

        public static HitboxController AttachEquipment(GameObject owner)
        {
            var controller = owner.GetComponent<HitboxController>();
            if (controller == null) controller = owner.AddComponent<HitboxController>();
            controller.isCharacter = false;
            controller.simpleKind = HitboxKind.Equipment;
            controller.simpleLayer = "Equipment";
            controller.profile = HitboxDatabase.GetProfile("CommunicationEquipment");
            controller.RebuildSimple();
            return controller;
        }

        public void Refresh()
        {
            if (isCharacter)
            {
                profile = HitboxDatabase.GetProfile(HitboxDatabase.GetCharacterProfileId(characterKind, enemyType));
                if (prefabBindings != null) BindPrefabCharacter();
                else RebuildCharacter();
            }
            else
            {
                // Rereads the profile by its current id, picking up edits made in the database
                // since the attach.
                profile = HitboxDatabase.GetProfile(ProfileId);
                RebuildSimple();
            }
        }

        public void SetAttackActive(bool active)
        {
            if (colliders.TryGetValue(HitboxKind.Attack, out var collider) && collider != null) collider.enabled = active;
        }

        public void SetExplosionActive(bool active)
        {
            if (colliders.TryGetValue(HitboxKind.Explosion, out var collider) && collider != null) collider.enabled = active;
        }

        public Collider2D GetCollider(HitboxKind kind)
        {
            // Returns null for any kind that was never built or bound.
            return colliders.TryGetValue(kind, out var collider) ? collider : null;
        }

        public void SetColliderActive(HitboxKind kind, bool active)
        {
            if (colliders.TryGetValue(kind, out var collider) && collider != null) collider.enabled = active;
        }

        /// <summary>
        /// Turns colliders off without removing them from the map, so they can be re-enabled by
        /// kind later.
        /// </summary>
        public void DisableAll()
        {
            foreach (var item in colliders)
            {
                if (item.Value != null) item.Value.enabled = false;
            }
        }

        public static void RefreshAll()
        {
            // Includes inactive objects, so disabled characters also pick up profile changes.
            foreach (var controller in Object.FindObjectsByType<HitboxController>(FindObjectsInactive.Include))
            {
                controller.Refresh();
            }
        }

        void RebuildCharacter()
        {
            // Destroys generated children from a previous build before recreating them, so boxes
            // never stack.
            Clear();
            ApplyOwnerLayer();
            CreateBox(HitboxKind.Body, profile.body, GetBodyLayer(), true);
            CreateBox(HitboxKind.Hurt, profile.hurt, GetHurtLayer(), true);
            // The attack box goes on the owner's side layer, Enemy for zombies and Player
            // otherwise, not on the hurt layer.
            CreateBox(HitboxKind.Attack, profile.attack, characterKind == CharacterVisualKind.Zombie ? "Enemy" : "Player", true);
            CreateBox(HitboxKind.GroundCheck, profile.groundCheck, "StageTrigger", true);
            CreateBox(HitboxKind.Interaction, profile.interaction, "Interaction", true);
            if (characterKind == CharacterVisualKind.Zombie) CreateExplosion(profile.explosionRadius);
            // Attacks and explosions start off and are switched on by the gameplay that uses them.
            SetAttackActive(false);
            SetExplosionActive(false);
        }

        void CreateExplosion(float radius)
        {
            // Stands in for a prefab's explosion circle, centred on the owner; the caller leaves it
            // disabled until a burst enables it.
            var child = new GameObject(HitboxKind.Explosion.ToString());
            child.transform.SetParent(transform, false);
            HitboxLayerUtility.ApplyLayer(child, "Enemy");
            var circle = child.AddComponent<CircleCollider2D>();
            circle.isTrigger = true;
            circle.radius = radius;
            child.AddComponent<HitboxReference>().Initialize(this, HitboxKind.Explosion);
            colliders[HitboxKind.Explosion] = circle;
        }

        void BindPrefabCharacter()
        {
            // Only the map is reset. Prefab colliders belong to the prefab and are re-tagged in
            // place instead of destroyed.
            colliders.Clear();
            ApplyOwnerLayer();
            BindPrefabBox(HitboxKind.Body, prefabBindings.Body, GetBodyLayer());
            BindPrefabBox(HitboxKind.Hurt, prefabBindings.Hurt, GetHurtLayer());
            BindPrefabBox(HitboxKind.Attack, prefabBindings.Attack, characterKind == CharacterVisualKind.Zombie ? "Enemy" : "Player");
            BindPrefabBox(HitboxKind.GroundCheck, prefabBindings.GroundCheck, "StageTrigger");
            BindPrefabBox(HitboxKind.Interaction, prefabBindings.Interaction, "Interaction");
            // A prefab may supply any collider shape for the explosion, so this skips the box-only
            // wrapper.
            BindPrefabCollider(HitboxKind.Explosion, prefabBindings.Explosion, "Enemy");
            SetAttackActive(false);
            SetExplosionActive(false);
        }

        void BindPrefabBox(HitboxKind kind, BoxCollider2D box, string layerName)
        {
            BindPrefabCollider(kind, box, layerName);
        }

        void BindPrefabCollider(HitboxKind kind, Collider2D collider, string layerName)
        {
            if (collider == null)
            {
                // A missing binding leaves that kind out of the map.
                return;
            }
            HitboxLayerUtility.ApplyLayer(collider.gameObject, layerName);
            var reference = collider.GetComponent<HitboxReference>();
            // Reuses an existing tag so rebinding does not add duplicate components.
            if (reference == null) reference = collider.gameObject.AddComponent<HitboxReference>();
            reference.Initialize(this, kind);
            colliders[kind] = collider;
        }

        void RebuildSimple()
        {
            Clear();
            // The owner goes on the same layer as its single box.
            HitboxLayerUtility.ApplyLayer(gameObject, simpleLayer);
            // A missing profile or body falls back to a new HitboxBoxData, which is an enabled 1x1
            // box at the owner's origin.
            var data = profile?.body ?? new HitboxBoxData();
            CreateBox(simpleKind, data, simpleLayer, true);
        }

        void CreateBox(HitboxKind kind, HitboxBoxData data, string layerName, bool isTrigger)
        {
            // Disabled boxes get no child, so toggling them for that kind finds nothing to change;
            // the attack box is the exception, built even when disabled so an attack can enable it.
            if (data == null || (!data.enabled && kind != HitboxKind.Attack)) return;
            var child = new GameObject(kind.ToString());
            // Passing false keeps local coordinates, so the offset set next is relative to the
            // owner.
            child.transform.SetParent(transform, false);
            child.transform.localPosition = data.offset;
            HitboxLayerUtility.ApplyLayer(child, layerName);
            var box = child.AddComponent<BoxCollider2D>();
            box.isTrigger = isTrigger;
            box.size = data.size;
            child.AddComponent<HitboxReference>().Initialize(this, kind);
            colliders[kind] = box;
        }

        void Clear()
        {
            colliders.Clear();
            // Loops backwards over the children. Only children tagged with HitboxReference are
            // destroyed, so visual children, such as the equipment's sprites, survive a rebuild.
            for (var i = transform.childCount - 1; i >= 0; i--)
            {
                if (transform.GetChild(i).GetComponent<HitboxReference>() != null)
                {
                    Destroy(transform.GetChild(i).gameObject);
                }
            }
        }

        void ApplyOwnerLayer()
        {
            HitboxLayerUtility.ApplyLayer(gameObject, GetBodyLayer());
        }

        string GetBodyLayer()
        {
            // Any kind other than Npc or Zombie falls into the Player layer.
            return characterKind switch
            {
                CharacterVisualKind.Npc => "NPC",
                CharacterVisualKind.Zombie => "Enemy",
                _ => "Player"
            };
        }

        string GetHurtLayer()
        {
            return GetBodyLayer();
        }
    }

    /// <summary>Role of a collider tracked by a HitboxController or tagged by a HitboxReference.</summary>
    public enum HitboxKind
    {
        Body,
        Hurt,
        Attack,
        GroundCheck,
        Interaction,
        Explosion,
        Barrier,
        Equipment,
        Projectile
    }
}
