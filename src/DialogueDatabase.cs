/*
 * Collects every DialogueSequenceData asset found under the Resources folder "Story" and serves
 * lookups by scenario ID. Loading happens lazily in EnsureInitialized, which both Awake and
 * GetSequence call, so a lookup made before Awake still sees the data. IDs are compared ordinally,
 * so matching is case-sensitive. Empty IDs and duplicates are skipped with warnings, and each
 * failed lookup is reported once per ID.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZombieDefense
{
    [DisallowMultipleComponent]
    public sealed class DialogueDatabase : MonoBehaviour
    {
        private const string ResourcePath = "Story";

        private readonly List<DialogueSequenceData> sequences =
            new List<DialogueSequenceData>();
        private readonly Dictionary<string, DialogueSequenceData> sequencesByID =
            new Dictionary<string, DialogueSequenceData>(StringComparer.Ordinal);
        /// <summary>
        /// Remembers which IDs have already produced a duplicate warning, so each clashing ID is
        /// logged at most once.
        /// </summary>
        private readonly HashSet<string> duplicateSequenceWarnings =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Remembers which requested IDs have already been reported as not found, so repeated
        /// lookups of the same ID log once.
        /// </summary>
        private readonly HashSet<string> missingSequenceWarnings =
            new HashSet<string>(StringComparer.Ordinal);

        private bool initialized;
        private bool emptyDatabaseWarningReported;

        private void Awake()
        {
            EnsureInitialized();
        }

        public DialogueSequenceData GetSequence(string scenarioID)
        {
            EnsureInitialized();

            // Null, empty and whitespace-only requests all share the "<empty>" key for the
            // missing-sequence warning, so together they log once.
            if (string.IsNullOrWhiteSpace(scenarioID))
            {
                ReportMissingSequence("<empty>");
                return null;
            }

            if (sequencesByID.TryGetValue(
                    scenarioID,
                    out DialogueSequenceData sequence))
                return sequence;

            ReportMissingSequence(scenarioID);
            return null;
        }

        private void EnsureInitialized()
        {
            if (initialized)
                return;

            // The flag is set before loading, so a load that finds nothing is never retried and
            // the database stays empty for the component's lifetime.
            initialized = true;
            sequences.Clear();
            sequencesByID.Clear();

            DialogueSequenceData[] loaded = Resources.LoadAll<DialogueSequenceData>(
                ResourcePath);
            if (loaded == null || loaded.Length == 0)
            {
                if (!emptyDatabaseWarningReported)
                {
                    emptyDatabaseWarningReported = true;
                    Debug.LogWarning(
                        "No DialogueSequenceData assets were found under Resources/Story.",
                        this);
                }

                return;
            }

            foreach (DialogueSequenceData sequence in loaded)
            {
                if (sequence == null)
                    continue;

                string scenarioID = sequence.ScenarioID;
                if (string.IsNullOrWhiteSpace(scenarioID))
                {
                    Debug.LogWarning(
                        $"Dialogue sequence has an empty ScenarioID: Asset={sequence.name}",
                        sequence);
                    continue;
                }

                // When two assets share an ID, whichever comes first in the LoadAll result is kept
                // and the later ones are ignored. For example, two assets with ID "TEST" leave
                // only the first in the index.
                if (sequencesByID.ContainsKey(scenarioID))
                {
                    if (duplicateSequenceWarnings.Add(scenarioID))
                    {
                        Debug.LogWarning(
                            $"Duplicate dialogue ScenarioID was ignored: ScenarioID={scenarioID}, Asset={sequence.name}",
                            sequence);
                    }

                    continue;
                }

                sequences.Add(sequence);
                sequencesByID.Add(scenarioID, sequence);
            }
        }

        private void ReportMissingSequence(string scenarioID)
        {
            // HashSet.Add returns false for an ID that is already recorded, which suppresses the
            // repeat warning.
            if (!missingSequenceWarnings.Add(scenarioID))
                return;

            Debug.LogWarning(
                $"Dialogue sequence was not found: ScenarioID={scenarioID}",
                this);
        }
    }
}
