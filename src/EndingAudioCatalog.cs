/*
 * Holds the helicopter clip used for an ending, together with its volume and randomization
 * settings, as an asset that can be loaded from Resources.
 */
using UnityEngine;

namespace ZombieDefense
{
    [CreateAssetMenu(fileName = "EndingAudioCatalog", menuName = "Zombie Defense/Ending Audio Catalog")]
    public sealed class EndingAudioCatalog : ScriptableObject
    {
        /// <summary>
        /// A path relative to a Resources folder. LoadDefault returns null when no asset of this
        /// type is found there.
        /// </summary>
        private const string DefaultResourcePath = "Story/DefaultEndingAudioCatalog";

        [SerializeField] private AudioClip helicopter;
        [SerializeField, Min(0f)] private float helicopterVolume = 1f;
        [SerializeField] private AudioRandomizationData helicopterRandomization = new AudioRandomizationData();

        public AudioClip Helicopter => helicopter;

        /// <summary>
        /// Falls back to default randomization when the field is null. CreateCue is called on every
        /// read of the property.
        /// </summary>
        public AudioCueData HelicopterCue => (helicopterRandomization ?? new AudioRandomizationData())
            .CreateCue(helicopter, helicopterVolume);

        public static EndingAudioCatalog LoadDefault()
        {
            return Resources.Load<EndingAudioCatalog>(DefaultResourcePath);
        }
    }
}
