/*
 * Runs one dialogue at a time by joining DialogueUI, Typewriter and an optional
 * DialogueAudioPlayer. StartDialogue checks the requested line range, resolves its collaborators,
 * shows the UI and types the first line. Typewriter events then move State from Typing to
 * WaitingInput and trigger a sound for each character. Update reads the next key to either finish
 * the current line or advance to the next one. EndDialogue resets everything and raises
 * OnDialogueFinished, which also fires when a start fails on missing data or UI.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZombieDefense
{
    [DisallowMultipleComponent]
    public sealed class DialogueManager : MonoBehaviour
    {
        public const string DebugScenarioID = "TEST";
        /// <summary>
        /// Raised after a normal end and also when StartDialogue rejects a request for bad data or
        /// a missing UI or Typewriter. A duplicate start while playing returns without raising it.
        /// </summary>
        public event Action OnDialogueFinished;

        [Header("Data")]
        [SerializeField] private DialogueDatabase dialogueDatabase;

        [Header("Dialogue")]
        [SerializeField] private DialogueUI dialogueUi;
        [SerializeField] private Typewriter typewriter;
        [SerializeField] private DialogueAudioPlayer dialogueAudioPlayer;

        [Header("Debug")]
        [SerializeField] private bool enableDebug;
        [SerializeField] private Key nextKey = Key.Enter;
        [SerializeField] private Key debugStartKey = Key.F9;

        private DialogueSequenceData currentSequence;
        private DialogueSoundType currentSoundType;
        /// <summary>
        /// Index into the sequence's Lines. It is -1 whenever no dialogue is playing.
        /// </summary>
        private int currentIndex = -1;
        /// <summary>
        /// One past the last line to show. Reaching it in NextDialogue ends the dialogue.
        /// </summary>
        private int currentEndIndexExclusive;
        /// <summary>
        /// Remembers the frame on which dialogue began, so that Update can ignore input on that
        /// same frame.
        /// </summary>
        private int dialogueStartedFrame = -1;
        /// <summary>
        /// These flags ensure event handlers are attached only once, even though the resolve
        /// methods run on every start.
        /// </summary>
        private bool dialogueUiSubscribed;
        private bool typewriterSubscribed;
        /// <summary>
        /// True only when this manager switched the UI object on itself, so that EndDialogue
        /// switches it back off. A UI that was already active stays active.
        /// </summary>
        private bool standaloneDisplayActivated;
        private bool duplicateStartWarningReported;
        private bool missingDialogueUiWarningReported;
        private bool missingTypewriterWarningReported;
        private bool missingDialogueAudioPlayerWarningReported;
        private bool missingDialogueDatabaseWarningReported;
        private bool invalidSequenceWarningReported;

        public bool IsDialoguePlaying { get; private set; }
        public DialogueState State { get; private set; }

        private void Update()
        {
            // With no keyboard connected, the whole method returns, and that includes the debug
            // start key.
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
                return;

            // The debug start runs before the input check below. Because StartDialogue records the
            // current frame, this same key press can never also advance the new dialogue.
            if (enableDebug && keyboard[debugStartKey].wasPressedThisFrame)
                StartDialogue(GetDebugSequence());

            // Skipping the start frame stops a key press that was already handled this frame from
            // completing or advancing the first line.
            if (!IsDialoguePlaying || Time.frameCount == dialogueStartedFrame)
                return;

            if (!keyboard[nextKey].wasPressedThisFrame)
                return;

            // While the line is still typing, the key only finishes it. Advancing needs
            // WaitingInput, and only HandleTypingFinished sets that state.
            if (State == DialogueState.Typing)
            {
                typewriter?.CompleteImmediately();
                return;
            }

            if (State == DialogueState.WaitingInput)
                NextDialogue();
        }

        private void OnDestroy()
        {
            UnsubscribeDialogueUi();
            UnsubscribeTypewriter();
        }

        /// <summary>
        /// Plays the whole sequence. A null sequence is passed on with a count of 0, which the
        /// validation below rejects.
        /// </summary>
        public void StartDialogue(DialogueSequenceData sequence)
        {
            StartDialogue(
                sequence,
                0,
                sequence != null ? sequence.LineCount : 0);
        }

        public void StartDialogue(
            DialogueSequenceData sequence,
            int startIndex,
            int lineCount)
        {
            StartDialogue(sequence, startIndex, lineCount, true);
        }

        public void StartDialogue(
            DialogueSequenceData sequence,
            int startIndex,
            int lineCount,
            bool showSkipButton)
        {
            // The duplicate warning flag is cleared on each successful start, so this warning can
            // appear once per running dialogue.
            if (IsDialoguePlaying)
            {
                if (!duplicateStartWarningReported)
                {
                    duplicateStartWarningReported = true;
                    Debug.LogWarning(
                        "Dialogue is already playing. The duplicate start request was ignored.",
                        this);
                }

                return;
            }

            // The requested range must sit fully inside the sequence. With 5 lines, start 3 and
            // count 2 give an end of 5 and show indices 3 and 4, while count 3 would need an end
            // of 6 and is rejected.
            if (sequence == null || sequence.LineCount == 0 ||
                startIndex < 0 || lineCount <= 0 ||
                startIndex + lineCount > sequence.LineCount)
            {
                // This flag is never cleared, so invalid requests warn only once for the
                // component's lifetime.
                if (!invalidSequenceWarningReported)
                {
                    invalidSequenceWarningReported = true;
                    Debug.LogWarning(
                        "Dialogue cannot start because its sequence is missing or contains no lines.",
                        this);
                }

                OnDialogueFinished?.Invoke();
                return;
            }

            // The UI has to be resolved before the Typewriter, because ResolveTypewriter passes
            // dialogueUi on to it.
            if (!ResolveDialogueUi())
            {
                OnDialogueFinished?.Invoke();
                return;
            }

            if (!ResolveTypewriter())
            {
                OnDialogueFinished?.Invoke();
                return;
            }

            // The audio player is optional. Its result is ignored, and sounds are skipped later
            // through a null-conditional call.
            ResolveDialogueAudioPlayer();
            currentSequence = sequence;
            currentIndex = startIndex;
            currentEndIndexExclusive = startIndex + lineCount;
            dialogueStartedFrame = Time.frameCount;
            IsDialoguePlaying = true;
            duplicateStartWarningReported = false;

            // activeSelf checks only the object's own flag, not whether any parent is inactive.
            standaloneDisplayActivated = !dialogueUi.gameObject.activeSelf;
            if (standaloneDisplayActivated)
                dialogueUi.gameObject.SetActive(true);

            dialogueUi.ShowDialogue(true);
            dialogueUi.ShowSkipButton(showSkipButton);
            dialogueUi.ShowNextIcon(false);
            DisplayCurrentLine();
        }

        public void NextDialogue()
        {
            // Advancing is allowed only once typing has finished. This makes external calls made
            // during typing do nothing, just like the key.
            if (!IsDialoguePlaying || State != DialogueState.WaitingInput)
                return;

            currentIndex++;
            if (currentIndex >= currentEndIndexExclusive)
                EndDialogue();
            else
                DisplayCurrentLine();
        }

        public void EndDialogue()
        {
            if (!IsDialoguePlaying)
                return;

            // Clearing IsDialoguePlaying before CompleteImmediately means that any typing-finished
            // or character events it raises fail the handler guards and are ignored.
            State = DialogueState.Finished;
            IsDialoguePlaying = false;

            if (typewriter != null && typewriter.IsTyping)
                typewriter.CompleteImmediately();

            currentSequence = null;
            // Resets to Normal so that a later sound request cannot use the sound type of a
            // finished line.
            currentSoundType = DialogueSoundType.Normal;
            currentIndex = -1;
            currentEndIndexExclusive = 0;

            if (dialogueUi != null)
            {
                dialogueUi.ShowNextIcon(false);
                dialogueUi.ShowDialogue(false);
                dialogueUi.ShowSkipButton(false);
                if (standaloneDisplayActivated)
                    dialogueUi.gameObject.SetActive(false);
            }

            standaloneDisplayActivated = false;
            State = DialogueState.Idle;
            // State is already Idle and IsDialoguePlaying is false when this fires, so a listener
            // can start a new dialogue from inside the event.
            OnDialogueFinished?.Invoke();
        }

        private void DisplayCurrentLine()
        {
            // A null entry in Lines is shown with an empty speaker and message and uses the Normal
            // sound.
            DialogueLineData line = currentSequence.Lines[currentIndex];
            dialogueUi.SetSpeaker(line?.SpeakerName ?? string.Empty);
            currentSoundType = line != null ? line.SoundType : DialogueSoundType.Normal;
            dialogueUi.ShowNextIcon(false);
            // State is set to Typing before Play, so any character or finish events raised from
            // within Play pass the handler guards.
            State = DialogueState.Typing;
            typewriter.Play(line?.Message ?? string.Empty);
        }

        private DialogueSequenceData GetDebugSequence()
        {
            if (!ResolveDialogueDatabase())
                return null;

            // Returns null when the database is missing or has no "TEST" sequence. StartDialogue
            // then logs its invalid-sequence warning and raises OnDialogueFinished.
            return dialogueDatabase.GetSequence(DebugScenarioID);
        }

        private bool ResolveDialogueDatabase()
        {
            // Lookup order is the inspector field, then the same GameObject, then any
            // DialogueDatabase in the scene, including inactive ones.
            if (dialogueDatabase == null)
                dialogueDatabase = GetComponent<DialogueDatabase>();

            if (dialogueDatabase == null)
            {
                dialogueDatabase = FindAnyObjectByType<DialogueDatabase>(
                    FindObjectsInactive.Include);
            }

            if (dialogueDatabase != null)
                return true;

            if (!missingDialogueDatabaseWarningReported)
            {
                missingDialogueDatabaseWarningReported = true;
                Debug.LogWarning(
                    "DialogueDatabase was not found. Debug dialogue cannot start.",
                    this);
            }

            return false;
        }

        private void HandleTypingFinished()
        {
            // A late finish event is ignored unless the line is still typing, for example one
            // arriving after EndDialogue or after the state has already changed.
            if (!IsDialoguePlaying || State != DialogueState.Typing)
                return;

            State = DialogueState.WaitingInput;
            dialogueUi?.ShowNextIcon(true);
        }

        private void HandleCharacterShown(char character)
        {
            // Whitespace characters produce no sound, so spaces and line breaks stay silent.
            if (!IsDialoguePlaying || State != DialogueState.Typing ||
                char.IsWhiteSpace(character))
                return;

            dialogueAudioPlayer?.PlayCharacter(currentSoundType);
        }

        private bool ResolveDialogueUi()
        {
            if (dialogueUi == null)
            {
                // Inactive objects are included in the search, which lets a UI that starts hidden
                // be found and then switched on by StartDialogue.
                dialogueUi = FindAnyObjectByType<DialogueUI>(
                    FindObjectsInactive.Include);
            }

            if (dialogueUi == null)
            {
                if (!missingDialogueUiWarningReported)
                {
                    missingDialogueUiWarningReported = true;
                    Debug.LogWarning(
                        "DialogueUI was not found. Dialogue was ended without displaying UI.",
                        this);
                }

                return false;
            }

            if (!dialogueUiSubscribed)
            {
                dialogueUi.OnSkipRequested += HandleSkipRequested;
                dialogueUiSubscribed = true;
            }

            return true;
        }

        private bool ResolveTypewriter()
        {
            // Searches the same GameObject first and then its children, including inactive ones.
            if (typewriter == null)
                typewriter = GetComponent<Typewriter>();

            if (typewriter == null)
                typewriter = GetComponentInChildren<Typewriter>(true);

            if (typewriter == null)
            {
                if (!missingTypewriterWarningReported)
                {
                    missingTypewriterWarningReported = true;
                    Debug.LogWarning(
                        "Typewriter was not found. Dialogue was ended without displaying text.",
                        this);
                }

                return false;
            }

            // This is called on every start, so the Typewriter always gets the UI resolved for
            // this run.
            typewriter.SetDialogueUi(dialogueUi);

            if (!typewriterSubscribed)
            {
                typewriter.OnTypingFinished += HandleTypingFinished;
                typewriter.OnCharacterShown += HandleCharacterShown;
                typewriterSubscribed = true;
            }

            return true;
        }

        private void ResolveDialogueAudioPlayer()
        {
            if (dialogueAudioPlayer == null)
            {
                dialogueAudioPlayer = FindAnyObjectByType<DialogueAudioPlayer>(
                    FindObjectsInactive.Include);
            }

            // A missing player only warns, and only once. The dialogue still runs, just without
            // character sounds.
            if (dialogueAudioPlayer == null &&
                !missingDialogueAudioPlayerWarningReported)
            {
                missingDialogueAudioPlayerWarningReported = true;
                Debug.LogWarning(
                    "DialogueAudioPlayer was not found. Dialogue will continue without text SE.",
                    this);
            }
        }

        private void UnsubscribeDialogueUi()
        {
            // Detaches only when a subscription was made. The flag is cleared either way, so a
            // later resolve can subscribe again.
            if (dialogueUiSubscribed && dialogueUi != null)
                dialogueUi.OnSkipRequested -= HandleSkipRequested;

            dialogueUiSubscribed = false;
        }

        private void HandleSkipRequested()
        {
            // A skip request is ignored for as long as ScenarioManager.IsAnyScenarioPlaying is
            // true.
            if (!ScenarioManager.IsAnyScenarioPlaying)
                EndDialogue();
        }

        private void UnsubscribeTypewriter()
        {
            if (typewriterSubscribed && typewriter != null)
            {
                typewriter.OnTypingFinished -= HandleTypingFinished;
                typewriter.OnCharacterShown -= HandleCharacterShown;
            }

            typewriterSubscribed = false;
        }
    }

    /// <summary>Progress of the current dialogue line.</summary>
    public enum DialogueState
    {
        Idle,
        Typing,
        WaitingInput,
        Finished
    }
}
