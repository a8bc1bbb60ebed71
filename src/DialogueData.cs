/*
 * Serializable data for scripted dialogue. A line holds a speaker, a message and a sound type, and
 * a sequence asset holds a scenario ID and an ordered list of lines.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    [Serializable]
    public sealed class DialogueLineData
    {
        public string SpeakerName;

        [TextArea(2, 5)]
        public string Message;

        public DialogueSoundType SoundType;
    }

    [CreateAssetMenu(
        fileName = "DialogueSequence",
        menuName = "Story/Dialogue Sequence")]
    public sealed class DialogueSequenceData : ScriptableObject
    {
        [SerializeField] private string scenarioID;
        [SerializeField] private List<DialogueLineData> lines =
            new List<DialogueLineData>();

        public string ScenarioID => scenarioID;
        public IReadOnlyList<DialogueLineData> Lines => lines;
        /// <summary>
        /// Reports zero when the list is null, which lets callers check for emptiness without a
        /// null test of their own.
        /// </summary>
        public int LineCount => lines?.Count ?? 0;
    }
}
