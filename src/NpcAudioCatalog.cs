/*
 * Maps NPC ids to an employment sound set up in a ScriptableObject asset, and plays that sound on
 * request. NpcAudioPlayer loads the default catalog from Resources on each call and takes the
 * first definition whose id matches. It then hands that definition's cue to the audio manager; a
 * missing asset or an unknown id plays nothing.
 */
using System;
using UnityEngine;

namespace ZombieDefense
{
    [Serializable]
    public sealed class NpcAudioDefinition
    {
        [SerializeField] private string npcId;
        [SerializeField] private AudioClip employmentClip;
        [SerializeField, Min(0f)] private float employmentVolume = 1f;
        [SerializeField] private AudioRandomizationData employmentRandomization = new AudioRandomizationData();

        public string NpcId => npcId;
        public AudioClip EmploymentClip => employmentClip;
        /// <summary>
        /// Builds a new cue on every read; cleared randomization data falls back to a fresh default
        /// instance.
        /// </summary>
        public AudioCueData EmploymentCue =>
            (employmentRandomization ?? new AudioRandomizationData()).CreateCue(employmentClip, employmentVolume);
    }

    [CreateAssetMenu(fileName = "NpcAudioCatalog", menuName = "Zombie Defense/NPC Audio Catalog")]
    public sealed class NpcAudioCatalog : ScriptableObject
    {
        public const string DefaultResourcePath = "NpcAudio/DefaultNpcAudioCatalog";

        [SerializeField] private NpcAudioDefinition[] npcs = Array.Empty<NpcAudioDefinition>();

        public static NpcAudioCatalog LoadDefault()
        {
            return Resources.Load<NpcAudioCatalog>(DefaultResourcePath);
        }

        public bool TryGet(string npcId, out NpcAudioDefinition definition)
        {
            // Null or empty ids match nothing; otherwise a linear, case-sensitive scan returns the
            // first match, so a later duplicate id is ignored.
            if (!string.IsNullOrEmpty(npcId))
            {
                foreach (NpcAudioDefinition candidate in npcs)
                {
                    if (candidate == null || candidate.NpcId != npcId)
                        continue;

                    definition = candidate;
                    return true;
                }
            }

            definition = null;
            return false;
        }
    }

    public static class NpcAudioPlayer
    {
        public static void PlayEmploymentSuccess(string npcId)
        {
            NpcAudioCatalog catalog = NpcAudioCatalog.LoadDefault();
            if (catalog == null || !catalog.TryGet(npcId, out NpcAudioDefinition definition))
                return;

            AudioManager.Instance.PlayOneShot(
                definition.EmploymentCue,
                "NPC Employment Audio",
                Vector3.zero,
                0f,
                false);
        }
    }
}
