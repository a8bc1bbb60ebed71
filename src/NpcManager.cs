/*
 * Spawns each catalog NPC that GameManager allows into the battle, at that NPC's dedicated slot on
 * the active stage. NPCs without an active stage or slot are skipped, with a warning logged once
 * per stage and NPC pair.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    public sealed class NpcManager : MonoBehaviour
    {
        /// <summary>
        /// Holds "stageId:npcId" keys; being static, it is shared by all managers, so a repeat miss
        /// for the same pair stays silent.
        /// </summary>
        private static readonly HashSet<string> ReportedMissingAnchors = new HashSet<string>();

        public void SpawnBattleReadyNpcs(Transform parent)
        {
            GameManager game = GameManager.Instance;
            if (game == null)
            {
                return;
            }

            foreach (NpcData npc in NpcCatalog.All)
            {
                if (!game.CanNpcParticipate(npc.Id))
                {
                    continue;
                }
                // With no active stage the NPC is skipped and the stage is reported as
                // "<unknown>".
                StageRuntime runtime = StageRuntime.Active;
                if (runtime == null || !runtime.TryGetNpcSlotPosition(npc.Id, out Vector2 position, out int floorId))
                {
                    string stageId = runtime != null && !string.IsNullOrEmpty(runtime.StageId)
                        ? runtime.StageId
                        : "<unknown>";
                    string reportKey = stageId + ":" + npc.Id;
                    if (ReportedMissingAnchors.Add(reportKey))
                    {
                        UnityEngine.Debug.LogWarning(
                            "NPC spawn skipped: StageID=" + stageId +
                            ", NpcId=" + npc.Id + ", dedicated anchor is missing");
                    }
                    continue;
                }

                // Uses the slot's own floor rather than working one out from the position.
                NpcController.Create(parent, npc, position, floorId);
            }
        }
    }
}
