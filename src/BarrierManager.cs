/*
 * Creates a day's barriers and keeps them in creation order, plus two path lists that decide which
 * barrier is targeted next on each side. CreateDayBarriers either builds from stage prefab
 * bindings sorted by CompareBindings, or lays out a left entrance, a right entrance from day 6 and
 * one center barrier per upper floor. Both routes go through AddBarrier, which resolves the
 * persistent id, the restored HP and the position. Saved HP is looked up first by persistent id,
 * then by index in a legacy int array, so the static helpers that build fresh arrays use the same
 * sort order and fallback ids. Bulk repairs and max-HP changes each play one sound.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    public sealed class BarrierManager
    {
        /// <summary>
        /// Creation order. Index positions here are what legacy HP arrays and fallback ids are
        /// keyed on.
        /// </summary>
        private readonly List<Barrier> allBarriers = new List<Barrier>();
        /// <summary>
        /// Barriers whose route side is Left or Shared, in creation order.
        /// </summary>
        private readonly List<Barrier> leftPathBarriers = new List<Barrier>();
        /// <summary>
        /// Barriers whose route side is Right or Shared, in creation order.
        /// </summary>
        private readonly List<Barrier> rightPathBarriers = new List<Barrier>();

        public Barrier EntranceBarrier { get; private set; }

        public Barrier RightEntranceBarrier { get; private set; }

        public IReadOnlyList<Barrier> AllBarriers
        {
            get { return allBarriers; }
        }

        public int BarrierCount
        {
            get { return allBarriers.Count; }
        }

        public void CreateDayBarriers(
            Transform parent,
            int day,
            int maxHp,
            int entranceHp,
            int[] savedCurrentHps,
            BarrierStateSaveData[] savedStates)
        {
            // Only the references are dropped here; the old barrier objects themselves are not
            // touched by this method.
            allBarriers.Clear();
            leftPathBarriers.Clear();
            rightPathBarriers.Clear();
            EntranceBarrier = null;
            RightEntranceBarrier = null;

            StageRuntime stage = StageRuntime.Active;
            if (stage != null && stage.UsesStagePrefab)
            {
                CreatePrefabBarriers(parent, day, maxHp, entranceHp, savedCurrentHps, savedStates, stage.PrefabBindings);
                return;
            }

            // An active stage's floor count overrides the day table.
            int floorCount = stage != null ? stage.FloorCount : GetFloorCount(day);

            AddBarrier(parent, day, "LeftEntranceBarrier", "Left Entrance Barrier", new Vector2(-4.7f, GetFloorY(1)), maxHp, entranceHp, savedCurrentHps, savedStates, null, 1, StageBarrierRouteSide.Left, 0);

            // From day 6 a right entrance exists. This matches the count in
            // GetExpectedBarrierCount and the right id in BuildFallbackPersistentId.
            if (day >= 6)
            {
                AddBarrier(parent, day, "RightEntranceBarrier", "Right Entrance Barrier", new Vector2(4.7f, GetFloorY(1)), maxHp, entranceHp, savedCurrentHps, savedStates, null, 1, StageBarrierRouteSide.Right, 0);
            }

            // For example, day 16 gives 3 floors and adds Floor2 with route order 1 and Floor3
            // with route order 2: four barriers in total with the two entrances. These are Shared,
            // so they sit on both paths after the entrances.
            for (int floor = 2; floor <= floorCount; floor++)
            {
                AddBarrier(
                    parent,
                    day,
                    "Floor" + floor + "CenterBarrier",
                    "Floor " + floor + " Center Barrier",
                    new Vector2(1.5f, GetFloorY(floor)),
                    maxHp,
                    entranceHp,
                    savedCurrentHps,
                    savedStates,
                    null,
                    floor,
                    StageBarrierRouteSide.Shared,
                    floor - 1);
            }
        }

        /// <summary>
        /// Defaults to the left path.
        /// </summary>
        public Barrier GetCurrentTarget()
        {
            return GetCurrentTargetForSide(-1);
        }

        public Barrier GetCurrentTargetForSide(int side)
        {
            // A negative side selects the left path and any other value the right. An empty right
            // path falls back to the left one, for example before day 6 when no right entrance
            // exists.
            List<Barrier> path = side < 0 ? leftPathBarriers : rightPathBarriers;
            if (path.Count == 0)
            {
                path = leftPathBarriers;
            }
            // Returns the first barrier on the path still standing. Returns null once every
            // barrier on it is destroyed.
            foreach (Barrier barrier in path)
            {
                if (barrier != null && !barrier.IsDestroyed)
                {
                    return barrier;
                }
            }

            return null;
        }

        public int[] CaptureCurrentHps()
        {
            int[] current = new int[allBarriers.Count];
            for (int i = 0; i < allBarriers.Count; i++)
            {
                // Index-aligned with allBarriers, which is the legacy layout AddBarrier reads back
                // by index. Missing barriers record 0.
                current[i] = allBarriers[i] != null ? allBarriers[i].CurrentHp : 0;
            }

            return current;
        }

        public BarrierStateSaveData[] CaptureStates()
        {
            BarrierStateSaveData[] states = new BarrierStateSaveData[allBarriers.Count];
            for (int i = 0; i < allBarriers.Count; i++)
            {
                // Missing barriers leave null slots, which FindState skips on load.
                states[i] = allBarriers[i] != null ? allBarriers[i].CaptureState() : null;
            }
            return states;
        }

        public void RepairAllTo(int targetHp)
        {
            Barrier audioBarrier = null;
            foreach (Barrier barrier in allBarriers)
            {
                // Individual barriers stay silent. The first one whose HP changed is remembered so
                // only one repair sound plays, and none plays if nothing changed.
                if (barrier != null && barrier.RepairTo(targetHp, false) && audioBarrier == null)
                {
                    audioBarrier = barrier;
                }
            }
            audioBarrier?.PlayRepairAudio();
        }

        public void SetAllMaximumHp(int maximumHp, bool refill)
        {
            Barrier audioBarrier = null;
            foreach (Barrier barrier in allBarriers)
            {
                if (barrier == null)
                {
                    continue;
                }
                barrier.SetMaximumHp(maximumHp, refill);
                if (audioBarrier == null)
                {
                    audioBarrier = barrier;
                }
            }
            // The upgrade sound plays once if any barrier exists, even when the values did not
            // change.
            audioBarrier?.PlayUpgradeAudio();
        }

        public string BuildHpSummary()
        {
            if (allBarriers.Count <= 0)
            {
                return "-";
            }

            // Reports the count, the lowest current HP and the max HP of that weakest barrier.
            // Ties keep the first. For example, 30/100 and 20/150 give a minimum of 20 and a
            // maximum of 150.
            int minimum = int.MaxValue;
            int maximum = 0;
            for (int i = 0; i < allBarriers.Count; i++)
            {
                Barrier barrier = allBarriers[i];
                if (barrier.CurrentHp < minimum)
                {
                    minimum = barrier.CurrentHp;
                    maximum = barrier.MaxHp;
                }
            }

            return UiTextFormatter.FormatBarrierSummary(allBarriers.Count, minimum, maximum);
        }

        /// <summary>
        /// The prefab binding count wins when the day's catalog entry has a non-empty binding list.
        /// Otherwise: 1 left entrance, plus 1 right from day 6, plus one per floor above the first.
        /// Day 21 gives 1 + 1 + 3 = 5.
        /// </summary>
        public static int GetExpectedBarrierCount(int day)
        {
            StagePrefabCatalog catalog = StagePrefabCatalog.LoadDefault();
            StagePrefabCatalog.Entry entry;
            if (catalog != null && catalog.TryGetEntry(day, out entry) && entry.prefab != null)
            {
                StagePrefabBindings bindings = entry.prefab.GetComponent<StagePrefabBindings>()
                    ?? entry.prefab.GetComponentInChildren<StagePrefabBindings>(true);
                if (bindings != null && bindings.BarrierPointBindings != null && bindings.BarrierPointBindings.Count > 0)
                {
                    return bindings.BarrierPointBindings.Count;
                }
            }

            int count = 1;
            if (day >= 6)
            {
                count++;
            }
            return count + Mathf.Max(0, GetFloorCount(day) - 1);
        }

        public static int[] BuildFullHpArray(int day, int maxHp)
        {
            int[] hps = new int[GetExpectedBarrierCount(day)];
            for (int i = 0; i < hps.Length; i++)
            {
                hps[i] = maxHp;
            }

            return hps;
        }

        /// <summary>
        /// Builds full-health save states, optionally seeding HP by index from a legacy array and
        /// clamping it to maxHp.
        /// </summary>
        public static BarrierStateSaveData[] BuildFullStateArray(int day, int maxHp, int[] legacyHps = null)
        {
            IReadOnlyList<StagePrefabBindings.BarrierPointBinding> bindings = GetPrefabBarrierBindings(day);
            if (bindings != null && bindings.Count > 0)
            {
                // Sorted as CreatePrefabBarriers sorts them, so legacy HP and fallback ids follow
                // the barriers' indices rather than the authoring order.
                List<StagePrefabBindings.BarrierPointBinding> ordered = new List<StagePrefabBindings.BarrierPointBinding>(bindings);
                ordered.Sort(CompareBindings);
                BarrierStateSaveData[] prefabStates = new BarrierStateSaveData[bindings.Count];
                for (int i = 0; i < bindings.Count; i++)
                {
                    StagePrefabBindings.BarrierPointBinding binding = ordered[i];
                    int hp = legacyHps != null && i < legacyHps.Length ? Mathf.Clamp(legacyHps[i], 0, maxHp) : maxHp;
                    prefabStates[i] = CreateState(binding != null ? binding.PersistentId : null, day, i, hp, maxHp);
                }
                return prefabStates;
            }

            // Without prefab bindings, every id is a fallback. For example, day 8 expects 2
            // barriers with ids stage_2_left_floor_1 and stage_2_right_floor_1.
            int expectedCount = GetExpectedBarrierCount(day);
            BarrierStateSaveData[] states = new BarrierStateSaveData[expectedCount];
            for (int i = 0; i < expectedCount; i++)
            {
                int hp = legacyHps != null && i < legacyHps.Length ? Mathf.Clamp(legacyHps[i], 0, maxHp) : maxHp;
                states[i] = CreateState(null, day, i, hp, maxHp);
            }
            return states;
        }

        /// <summary>
        /// Days 1–10 have 1 floor, 11–15 have 2, 16–20 have 3, and 21 onward have 4.
        /// </summary>
        public static int GetFloorCount(int day)
        {
            if (day >= 21)
            {
                return 4;
            }
            if (day >= 16)
            {
                return 3;
            }
            if (day >= 11)
            {
                return 2;
            }
            return 1;
        }

        public static float GetFloorY(int floor)
        {
            StageRuntime stage = StageRuntime.Active;
            if (stage != null)
            {
                return stage.GetFloorY(floor);
            }

            return GameScaleSettingsDatabase.GetFloorY(floor);
        }

        private Barrier AddBarrier(
            Transform parent,
            int day,
            string roleId,
            string name,
            Vector2 fallbackPosition,
            int maxHp,
            int entranceHp,
            int[] savedCurrentHps,
            BarrierStateSaveData[] savedStates,
            StagePrefabBindings.BarrierPointBinding binding,
            int floorId,
            StageBarrierRouteSide routeSide,
            int routeOrder)
        {
            // Read before the add, so this is the new barrier's index in allBarriers and in legacy
            // arrays.
            int index = allBarriers.Count;
            StageRuntime stage = StageRuntime.Active;
            if (binding == null)
            {
                // For laid-out barriers, a binding is looked up on the active stage by role id
                // when one exists.
                stage?.PrefabBindings?.TryGetBarrierBinding(roleId, out binding);
            }
            // A missing or blank persistent id falls back to the day/index id, which keeps saves
            // matchable.
            string persistentId = binding != null && !string.IsNullOrWhiteSpace(binding.PersistentId)
                ? binding.PersistentId
                : BuildFallbackPersistentId(day, index);
            BarrierStateSaveData savedState = FindState(savedStates, persistentId);
            // HP comes from the saved state by id first, then from the legacy array by index, then
            // from entranceHp. Saved values are clamped to maxHp. For example, no state and a
            // legacy array [80, 0] give index 1 an HP of 0, so it starts destroyed.
            int hp = savedState != null
                ? Mathf.Clamp(savedState.currentHp, 0, maxHp)
                : savedCurrentHps != null && index < savedCurrentHps.Length
                    ? Mathf.Clamp(savedCurrentHps[index], 0, maxHp)
                    : entranceHp;
            // Position comes from the binding's point, then from the stage's lookup by role id,
            // then from the fallback.
            Vector2 position = binding != null && binding.Point != null
                ? (Vector2)binding.Point.position
                : GetBarrierPosition(stage, roleId, fallbackPosition);

            Barrier barrier = Barrier.Create(
                parent,
                name,
                persistentId,
                position,
                false,
                maxHp,
                hp,
                binding != null ? binding.VisualRoot : null,
                binding != null ? binding.DestroyedVisual : null,
                floorId,
                routeSide,
                routeOrder);
            allBarriers.Add(barrier);
            // Shared barriers go onto both paths. Left and Right ones go onto one path each.
            if (routeSide != StageBarrierRouteSide.Right)
            {
                leftPathBarriers.Add(barrier);
            }
            if (routeSide != StageBarrierRouteSide.Left)
            {
                rightPathBarriers.Add(barrier);
            }

            // Entrance properties are matched by exact role id, so prefab bindings only fill them
            // when their BarrierId uses these names.
            if (string.Equals(roleId, "LeftEntranceBarrier", StringComparison.Ordinal))
            {
                EntranceBarrier = barrier;
            }
            if (string.Equals(roleId, "RightEntranceBarrier", StringComparison.Ordinal))
            {
                RightEntranceBarrier = barrier;
            }

            return barrier;
        }

        private void CreatePrefabBarriers(
            Transform parent,
            int day,
            int maxHp,
            int entranceHp,
            int[] savedCurrentHps,
            BarrierStateSaveData[] savedStates,
            StagePrefabBindings bindings)
        {
            // Sorts a copy so the bindings' own list is left in authoring order.
            List<StagePrefabBindings.BarrierPointBinding> ordered = new List<StagePrefabBindings.BarrierPointBinding>(bindings.BarrierPointBindings);
            ordered.Sort(CompareBindings);
            foreach (StagePrefabBindings.BarrierPointBinding binding in ordered)
            {
                // Null bindings are skipped, so they take no index.
                if (binding == null)
                {
                    continue;
                }
                // The binding's BarrierId serves as the role id and its PersistentId as the
                // display name.
                AddBarrier(
                    parent,
                    day,
                    binding.BarrierId,
                    binding.PersistentId,
                    binding.Point != null ? (Vector2)binding.Point.position : Vector2.zero,
                    maxHp,
                    entranceHp,
                    savedCurrentHps,
                    savedStates,
                    binding,
                    binding.FloorId,
                    binding.RouteSide,
                    binding.RouteOrder);
            }
        }

        /// <summary>
        /// Nulls sort last. Otherwise the order is RouteOrder, then RouteSide enum order, then the
        /// ordinal PersistentId, which makes the order repeatable whatever the authoring order.
        /// </summary>
        private static int CompareBindings(StagePrefabBindings.BarrierPointBinding left, StagePrefabBindings.BarrierPointBinding right)
        {
            if (left == right)
            {
                return 0;
            }
            if (left == null)
            {
                return 1;
            }
            if (right == null)
            {
                return -1;
            }
            int result = left.RouteOrder.CompareTo(right.RouteOrder);
            if (result != 0)
            {
                return result;
            }
            result = left.RouteSide.CompareTo(right.RouteSide);
            if (result != 0)
            {
                return result;
            }
            return string.CompareOrdinal(left.PersistentId, right.PersistentId);
        }

        private static IReadOnlyList<StagePrefabBindings.BarrierPointBinding> GetPrefabBarrierBindings(int day)
        {
            StagePrefabCatalog catalog = StagePrefabCatalog.LoadDefault();
            StagePrefabCatalog.Entry entry;
            if (catalog == null || !catalog.TryGetEntry(day, out entry) || entry.prefab == null)
            {
                return null;
            }
            // Checks the prefab root first, then its children, including inactive ones.
            StagePrefabBindings bindings = entry.prefab.GetComponent<StagePrefabBindings>()
                ?? entry.prefab.GetComponentInChildren<StagePrefabBindings>(true);
            if (bindings == null)
            {
                return null;
            }
            return bindings.BarrierPointBindings;
        }

        /// <summary>
        /// Blank ids are replaced by the fallback id for that day and index.
        /// </summary>
        private static BarrierStateSaveData CreateState(string id, int day, int index, int currentHp, int maxHp)
        {
            return new BarrierStateSaveData
            {
                barrierId = string.IsNullOrWhiteSpace(id) ? BuildFallbackPersistentId(day, index) : id,
                currentHp = currentHp,
                maxHp = maxHp,
                isDestroyed = currentHp <= 0
            };
        }

        private static BarrierStateSaveData FindState(BarrierStateSaveData[] states, string barrierId)
        {
            if (states == null)
            {
                return null;
            }
            foreach (BarrierStateSaveData state in states)
            {
                // The first ordinal match wins.
                if (state != null && string.Equals(state.barrierId, barrierId, StringComparison.Ordinal))
                {
                    return state;
                }
            }
            return null;
        }

        private static string BuildFallbackPersistentId(int day, int index)
        {
            // Five days per stage, clamped to stages 1–5. Day 12 gives (11 / 5) + 1 = 3.
            int stageNumber = Mathf.Clamp((day - 1) / 5 + 1, 1, 5);
            if (index == 0)
            {
                return string.Format("stage_{0}_left_floor_1", stageNumber);
            }
            // Index 1 is the right entrance only from day 6. Otherwise it is a floor id, for
            // example stage_1_floor_2 on day 3.
            if (index == 1 && day >= 6)
            {
                return string.Format("stage_{0}_right_floor_1", stageNumber);
            }
            // For example, day 16 at index 2 gives stage_4_floor_3.
            return string.Format("stage_{0}_floor_{1}", stageNumber, index + 1);
        }

        private static Vector2 GetBarrierPosition(StageRuntime stage, string id, Vector2 fallback)
        {
            // With no active stage, the layout's hard-coded fallback is used.
            if (stage == null)
            {
                return fallback;
            }
            return stage.GetBarrierPosition(id, fallback);
        }
    }
}
