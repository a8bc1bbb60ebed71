/*
 * Plays the player's damage and death voices. Create attaches the component, which brings in its
 * required AudioSource, and picks the definition for the given gender from the default catalog.
 * Awake registers that source on the SE bus. Damage picks a random clip that differs from the last
 * one when it can. The first successful death sound stops the source and blocks all later damage
 * and death sounds.
 */
using UnityEngine;

namespace ZombieDefense
{
    [RequireComponent(typeof(AudioSource))]
    public sealed class PlayerAudioPlayer : MonoBehaviour
    {
        private AudioSource audioSource;
        private PlayerAudioDefinition definition;
        private bool deathPlayed;
        private int lastDamageClipIndex = -1;

        public static PlayerAudioPlayer Create(GameObject owner, PlayerGender gender)
        {
            // Reuses an existing component, so calling Create again only replaces the definition.
            PlayerAudioPlayer player = owner.GetComponent<PlayerAudioPlayer>();
            if (player == null)
            {
                player = owner.AddComponent<PlayerAudioPlayer>();
            }
            PlayerAudioCatalog catalog = PlayerAudioCatalog.LoadDefault();
            if (catalog != null && catalog.TryGet(gender, out PlayerAudioDefinition found))
            {
                player.definition = found;
            }
            else
            {
                // Without a definition the component stays attached, but both play methods return
                // at once.
                Debug.LogWarning(string.Format("Player audio is not configured for {0}.", gender), owner);
            }
            return player;
        }

        private void Awake()
        {
            audioSource = GetComponent<AudioSource>();
            ConfigureSource(audioSource);
        }

        public void PlayDamage()
        {
            if (deathPlayed || definition == null || audioSource == null)
            {
                return;
            }
            System.Collections.Generic.IReadOnlyList<AudioClip> clips = definition.DamageClips;
            if (clips == null || clips.Count == 0)
            {
                return;
            }
            // Rerolls a repeat by adding 1 to Count-1 and wrapping; e.g. 4 clips, last 2, roll 2
            // gives 3, 0 or 1, never 2 again.
            int index = Random.Range(0, clips.Count);
            if (clips.Count > 1 && index == lastDamageClipIndex)
            {
                index = (index + Random.Range(1, clips.Count)) % clips.Count;
            }
            AudioClip clip = clips[index];
            // A null slot plays nothing and leaves the last-played index unchanged.
            if (clip == null)
            {
                return;
            }
            lastDamageClipIndex = index;
            AudioManager.Instance.PlayOneShot(audioSource, definition.GetDamageCue(clip));
        }

        public void PlayDeath()
        {
            if (deathPlayed || definition == null || definition.DeathClip == null)
            {
                return;
            }
            // Set before playing, so this sound fires once; with no death clip the flag stays
            // false and damage sounds still play.
            deathPlayed = true;
            if (audioSource != null)
            {
                AudioManager.Instance.StopSE(audioSource, true);
            }
            // The death cue goes through AudioManager at the player's position instead of this
            // source, which was just stopped.
            AudioManager.Instance.PlayOneShot(
                definition.GetDeathCue(),
                "Player Death Audio",
                transform.position);
        }

        private static void ConfigureSource(AudioSource source)
        {
            AudioManager.Instance.RegisterSource(source, GameAudioBus.Se, 1f, false);
        }
    }
}
