/*
 * Runs the scripted story scenarios as a single-instance MonoBehaviour that freezes the game,
 * shows a dedicated dialogue UI and walks each scenario through dialogue ranges, fades,
 * information panels and gameplay steps. Each TryStart method checks that no scenario is running,
 * resolves the DialogueManager, DialogueDatabase and usually the TutorialManager, and checks the
 * sequence length before it calls BeginScenario and starts the first range. Progress is driven by
 * events: DialogueManager.OnDialogueFinished goes to HandleDialogueFinished, which dispatches on
 * activeFlow and a per-scenario state, while information panels, fades, the weapon pickup and the
 * tutorial call back into the next step. Each path ends in a Complete method that clears that
 * scenario's fields, restores time scale and player input through RestoreScenarioState, and only
 * then invokes the caller's finish callback. Skips and EndScenario go through HandleSkipRequested
 * to the same Complete methods.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZombieDefense
{
    /// <summary>
    /// 専用演出UIを管理するマネージャー
    /// 
    /// 主な責務：
    /// 1.ESCポーズ禁止中の専用演出表示
    /// 2.通常プレイとの演出経路の分離
    /// 
    /// 重要：
    /// ・既存UIは使わず専用要素を管理
    /// ・ESCポーズは禁止
    /// </summary>
    public sealed class ScenarioManager : MonoBehaviour
    {
        private const string DayOneScenarioId = "ST01";
        private const int DayOneIntroLineCount = 3;
        private const int DayOneCompletionLineCount = 2;
        private const string DayTwoScenarioId = "ST02";

        private const int DayTwoLineCount = 7;
        private const string ST03ScenarioId = "ST03";
        private const int ST03OpeningLineCount = 3;
        private const int ST03MeetingStartIndex = 3;
        private const int ST03MeetingLineCount = 6;
        private const int ST03NpcLineStartIndex = 9;
        private const int ST03NpcLineCount = 4;
        /// <summary>
        /// Duration passed to DialogueUI.FadeTo for each half of the base-move fade: one fade to 1
        /// before the move and one back to 0 after it.
        /// </summary>
        private const float ST03FadeDuration = 0.35f;
        private const string ST04ScenarioId = "ST04";
        private const int ST04LineCount = 4;
        private const string ST05ScenarioId = "ST05";
        /// <summary>
        /// ST05 ranges: opening 0 to 4, meeting 5 to 10 (start 5, count 6), closing 11 to 12. The
        /// required length is 11 + 2 = 13 lines.
        /// </summary>
        private const int ST05OpeningLineCount = 5;
        private const int ST05MeetingStartIndex = 5;
        private const int ST05MeetingLineCount = 6;
        private const int ST05ClosingStartIndex = 11;
        private const int ST05ClosingLineCount = 2;
        private const float ST05FadeDuration = 0.35f;
        private const string ST06ScenarioId = "ST06";
        /// <summary>
        /// ST06 uses the same layout as ST05: opening 0 to 4, meeting 5 to 10, closing 11 to 12,
        /// for 13 lines in all.
        /// </summary>
        private const int ST06OpeningLineCount = 5;
        private const int ST06MeetingStartIndex = 5;
        private const int ST06MeetingLineCount = 6;
        private const int ST06ClosingStartIndex = 11;
        private const int ST06ClosingLineCount = 2;
        private const float ST06FadeDuration = 0.35f;
        private const string ST07ScenarioId = "ST07";
        /// <summary>
        /// ST07 is shifted by one line: opening 0 to 5, meeting 6 to 11, closing 12 to 13. The
        /// required length is 12 + 2 = 14 lines.
        /// </summary>
        private const int ST07OpeningLineCount = 6;
        private const int ST07MeetingStartIndex = 6;
        private const int ST07MeetingLineCount = 6;
        private const int ST07ClosingStartIndex = 12;
        private const int ST07ClosingLineCount = 2;
        private const float ST07FadeDuration = 0.35f;

        private const string ST08ScenarioId = "ST08";
        private const int ST08LineCount = 10;
        private const string ST09ScenarioId = "ST09";
        private const int ST09LineCount = 13;

        /// <summary>
        /// Awake overwrites the UI root with the DialogueUI's own GameObject. Whatever is assigned
        /// here only matters as a place to search for a DialogueUI when none is assigned directly.
        /// </summary>
        [Header("Scenario UI")]
        [SerializeField] private GameObject scenarioUiRoot;
        [SerializeField] private DialogueUI dialogueUi;
        /// <summary>
        /// Each of these can be assigned in the Inspector. If it is not, a Resolve method finds it
        /// at runtime, looking under this object's parent first and then across the scene.
        /// </summary>
        [SerializeField] private DialogueManager dialogueManager;
        [SerializeField] private DialogueDatabase dialogueDatabase;
        /// <summary>
        /// ResolveTutorialManager adds a TutorialManager to this GameObject when none is found
        /// anywhere.
        /// </summary>
        [SerializeField] private TutorialManager tutorialManager;
        /// <summary>
        /// Replaced by the player passed to TryStartDayOneScenario. Otherwise
        /// ResolvePlayerController finds one when a scenario begins, and the reference is kept
        /// between scenarios.
        /// </summary>
        [SerializeField] private PlayerController playerController;

        /// <summary>
        /// The debug keys only act while enableDebugInput is set. By default F8 plays the TEST
        /// sequence, and the other keys start ST02 to ST04 with null callbacks.
        /// </summary>
        [Header("Debug")]
        [SerializeField] private bool enableDebugInput = false;
        [SerializeField] private Key debugStartKey = Key.F8;
        [SerializeField] private Key debugSt02Key = Key.F10;
        [SerializeField] private Key debugSt03Key = Key.F11;
        [SerializeField] private Key debugSt04Key = Key.F12;

        /// <summary>
        /// Time scale and player input are captured by BeginScenario and put back by
        /// RestoreScenarioState. hasSavedTimeScale marks that previousTimeScale holds a value that
        /// has not been restored yet.
        /// </summary>
        private float previousTimeScale = 1f;
        private bool hasSavedTimeScale = false;
        private bool previousPlayerInputEnabled = true;
        /// <summary>
        /// The player whose input the running scenario turned off. RestoreScenarioState clears it,
        /// unlike playerController, which is kept between scenarios.
        /// </summary>
        private PlayerController controlledPlayer;
        /// <summary>
        /// Top-level step of the running scenario. Every asynchronous callback checks it, so a
        /// fade, panel or pickup callback that arrives after a skip or completion does nothing.
        /// </summary>
        private ScenarioFlow activeFlow;
        private DialogueSequenceData dayOneSequence;
        private TutorialWeaponPickup weaponPickup;
        /// <summary>
        /// Caller callbacks are stored per scenario. Each is nulled by the matching Clear method.
        /// </summary>
        private Action dayOneWeaponAcquired;
        private Action dayOneFinished;
        private DialogueSequenceData dayTwoSequence;
        /// <summary>
        /// Index of the single day-two line now playing, 0 to 6. The panel between two lines uses
        /// the same index.
        /// </summary>
        private int dayTwoDialogueIndex;
        private Action dayTwoFinished;
        /// <summary>
        /// Set only while HandleSkipRequested ends the dialogue. If EndDialogue raises
        /// OnDialogueFinished during that call, HandleDialogueFinished returns early instead of
        /// advancing the flow.
        /// </summary>
        private bool suppressDialogueFinished;
        private DialogueSequenceData st03Sequence;
        private ST03State st03State;
        private Action st03BaseMove;
        private Action st03UnlockEmily;
        private Action st03Finished;
        /// <summary>
        /// Once-only guards. The base-move and unlock callbacks run at most once per run, whether
        /// they are reached through normal play or forced by a skip in the Complete method.
        /// </summary>
        private bool st03BaseMoved;
        private bool st03EmilyUnlocked;
        private DialogueSequenceData st04Sequence;
        private ST04State st04State;
        private Action st04Finished;
        private DialogueSequenceData st05Sequence;
        private ST05State st05State;
        private Action st05BaseMove;
        private Action st05UnlockMarcus;
        private Action st05Finished;
        private bool st05BaseMoved;
        private bool st05MarcusUnlocked;
        private DialogueSequenceData st06Sequence;
        private ST06State st06State;
        private Action st06BaseMove;
        private Action st06UnlockSophia;
        private Action st06Finished;
        private bool st06BaseMoved;
        private bool st06SophiaUnlocked;
        private DialogueSequenceData st07Sequence;
        private ST07State st07State;
        private Action st07BaseMove;
        private Action st07UnlockDaniel;
        private Action st07Finished;
        private bool st07BaseMoved;
        private bool st07DanielUnlocked;
        private DialogueSequenceData st08Sequence;
        private Action st08RepairCompleted;
        private Action st08Finished;
        /// <summary>
        /// Guards st08RepairCompleted so it fires once per run, even though both TryStartST08 and
        /// CompleteST08Scenario call ReportST08RepairCompletion.
        /// </summary>
        private bool st08RepairCompletionReported;
        private DialogueSequenceData st09Sequence;
        private Action st09Finished;

        /// <summary>
        /// One-shot warning flags keep each Debug.LogWarning from repeating. Only
        /// duplicateStartWarningReported is reset, by BeginScenario, so the duplicate-start warning
        /// can appear again during a later scenario.
        /// </summary>
        private bool duplicateStartWarningReported;
        private bool missingPlayerWarningReported;
        private bool missingDialogueManagerWarningReported;
        private bool missingTutorialManagerWarningReported;
        private bool invalidDayOneSequenceWarningReported;
        private bool invalidDayTwoSequenceWarningReported;
        private bool invalidST03SequenceWarningReported;
        private bool invalidST04SequenceWarningReported;
        private bool invalidST05SequenceWarningReported;
        private bool invalidST06SequenceWarningReported;
        private bool invalidST07SequenceWarningReported;
        private bool invalidST08SequenceWarningReported;
        private bool invalidST09SequenceWarningReported;
        /// <summary>
        /// Set by OnDisable. By the time OnDestroy runs, OnDisable's RestoreScenarioState has
        /// already cleared IsScenarioPlaying and hasSavedTimeScale, so this flag is how OnDestroy
        /// still knows that time had been frozen. OnEnable clears it.
        /// </summary>
        private bool restoreRunningTimeScaleOnDestroy;

        /// <summary>
        /// The first instance to run Awake. Duplicates disable themselves and leave this unchanged,
        /// and OnDestroy clears it only on the instance it points to.
        /// </summary>
        public static ScenarioManager Active { get; private set; }

        /// <summary>
        /// Lets other code ask whether a scenario has frozen play without holding a reference. It
        /// is false when no instance exists.
        /// </summary>
        public static bool IsAnyScenarioPlaying => Active != null && Active.IsScenarioPlaying;

        public bool IsScenarioPlaying { get; private set; }

        private void Awake()
        {
            // A second instance disables itself before it touches any UI or events, so it never
            // subscribes handlers or hides the UI.
            if (Active != null && Active != this)
            {
                Debug.LogWarning(
                    "Multiple ScenarioManager instances were found. The duplicate instance is disabled.",
                    this);

                enabled = false;
                return;
            }

            Active = this;

            // DialogueUI lookup order: the Inspector field, then a child of the assigned root
            // (inactive children included), then a UI built at runtime under this transform.
            if (dialogueUi == null && scenarioUiRoot != null)
            {
                dialogueUi = scenarioUiRoot.GetComponentInChildren<DialogueUI>(true);
            }

            if (dialogueUi == null)
            {
                dialogueUi = DialogueUI.CreateRuntime(transform);
            }

            if (dialogueUi != null)
            {
                // From here on the UI root is the DialogueUI's own object, so BeginScenario and
                // RestoreScenarioState toggle exactly that object.
                scenarioUiRoot = dialogueUi.gameObject;
                // The skip button uses the same path as EndScenario.
                dialogueUi.OnSkipRequested += HandleSkipRequested;
            }
            else
            {
                Debug.LogWarning(
                    "Scenario DialogueUI is missing. Enter can still end the scenario.",
                    this);
            }

            // An assigned manager is subscribed here; ResolveDialogueManager subscribes one it finds,
            // now or when a scenario starts.
            if (dialogueManager != null)
            {
                dialogueManager.OnDialogueFinished += HandleDialogueFinished;
            }
            // Runs after the explicit subscription above. It returns at once when a manager is
            // already assigned, so an assigned manager ends up subscribed once.
            ResolveDialogueManager();
            // Also subscribes HandleTutorialFinished, and may add a TutorialManager component to
            // this GameObject.
            ResolveTutorialManager();

            if (scenarioUiRoot != null)
            {
                // Kept hidden until BeginScenario activates it.
                scenarioUiRoot.SetActive(false);
            }
        }

        private void Update()
        {
            // Keyboard.current is null when no keyboard is present. The debug keys and the Enter
            // fallback are then all ignored for this frame.
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            if (enableDebugInput && keyboard[debugStartKey].wasPressedThisFrame)
            {
                TryStartScenario();
            }

            if (enableDebugInput && keyboard[debugSt02Key].wasPressedThisFrame)
            {
                TryStartST02(null);
            }

            if (enableDebugInput && keyboard[debugSt03Key].wasPressedThisFrame)
            {
                TryStartST03(null, null, null);
            }

            if (enableDebugInput && keyboard[debugSt04Key].wasPressedThisFrame)
            {
                TryStartST04(null);
            }

            // Fallback exit. Without a DialogueManager no finished event will ever arrive, so
            // Enter or numpad Enter ends the running scenario through EndScenario.
            if (IsScenarioPlaying
                && dialogueManager == null
                && (keyboard.enterKey.wasPressedThisFrame
                    || keyboard.numpadEnterKey.wasPressedThisFrame))
            {
                EndScenario();
            }
        }

        private void OnEnable()
        {
            // A re-enabled manager starts with no pending restore. OnDisable sets this again if
            // the manager is disabled in the middle of a scenario.
            restoreRunningTimeScaleOnDestroy = false;
        }
        /// <summary>
        /// 演出開始
        /// 
        /// 責務：
        /// 1.演出中フラグ設定
        /// 2.専用演出UIのみ表示
        /// 3.Time.scaleを0にしてゲーム進行を止める
        /// 
        /// 重要：
        /// ・ESCポーズ禁止
        /// </summary>
        public bool TryStartScenario()
        {
            if (!CanStartScenario())
            {
                return false;
            }

            // Time is frozen and the UI shown before the manager is resolved. With no
            // DialogueManager the scenario stays open until Enter or a skip ends it.
            BeginScenario(null, false);
            activeFlow = ScenarioFlow.DebugDialogue;
            dialogueUi?.ShowBackground(true);

            ResolveDialogueManager();
            if (dialogueManager != null)
            {
                ResolveDialogueDatabase();
                // A missing database yields a null sequence, which is handed to StartDialogue
                // unchanged.
                DialogueSequenceData testSequence = dialogueDatabase != null
                    ? dialogueDatabase.GetSequence("TEST")
                    : null;
                dialogueManager.StartDialogue(testSequence);
            }
            else
            {
                ReportMissingDialogueManager();
            }

            // Returns true once the scenario is marked playing, whether or not any dialogue could
            // be started.
            return true;
        }

        public bool TryStartDayOneScenario(
            PlayerController player,
            Action onWeaponAcquired,
            Action onScenarioFinished)
        {
            if (!CanStartScenario())
            {
                return false;
            }

            ResolveDialogueManager();
            ResolveDialogueDatabase();
            DialogueSequenceData sequence = dialogueDatabase != null
                ? dialogueDatabase.GetSequence(DayOneScenarioId)
                : null;

            // All checks run before BeginScenario. A failed start returns false and leaves time
            // scale, input and UI untouched.
            if (dialogueManager == null
                || sequence == null
                || sequence.LineCount < DayOneIntroLineCount + DayOneCompletionLineCount)
            {
                // Logs only when the manager itself is missing. The sequence warning below is
                // logged once for this instance.
                ReportMissingDialogueManager();
                if (!invalidDayOneSequenceWarningReported)
                {
                    invalidDayOneSequenceWarningReported = true;
                    Debug.LogWarning(
                        "ST01 could not start because its five-line DialogueSequenceData is missing.",
                        this);
                }
                return false;
            }

            // The passed player replaces the stored one, even when it is null. BeginScenario then
            // falls back to a scene search for a null player.
            playerController = player;
            BeginScenario(player, true);
            dayOneSequence = sequence;
            dayOneWeaponAcquired = onWeaponAcquired;
            dayOneFinished = onScenarioFinished;
            activeFlow = ScenarioFlow.DayOneIntro;
            // The weapon stays hidden through the intro. It is shown again after the pickup, or by
            // ClearDayOneRuntime(true) when the scenario completes.
            controlledPlayer?.SetWeaponVisible(false);
            dialogueUi?.ShowBackground(true);
            dialogueManager.StartDialogue(
                dayOneSequence,
                0,
                DayOneIntroLineCount);
            return true;
        }

        public bool TryStartST02(Action onScenarioFinished)
        {
            if (!CanStartScenario())
            {
                return false;
            }

            ResolveDialogueManager();
            ResolveDialogueDatabase();
            ResolveTutorialManager();
            DialogueSequenceData sequence = dialogueDatabase != null
                ? dialogueDatabase.GetSequence(DayTwoScenarioId)
                : null;

            if (dialogueManager == null
                || tutorialManager == null
                || sequence == null
                || sequence.LineCount < DayTwoLineCount)
            {
                ReportMissingDialogueManager();
                if (!invalidDayTwoSequenceWarningReported)
                {
                    invalidDayTwoSequenceWarningReported = true;
                    Debug.LogWarning(
                        "ST02 could not start because its seven-line DialogueSequenceData or TutorialManager is missing.",
                        this);
                }
                return false;
            }

            // No player is passed, so BeginScenario uses the stored or found PlayerController and
            // logs no warning when there is none.
            BeginScenario(null, false);
            activeFlow = ScenarioFlow.DayTwoPreparation;
            dayTwoSequence = sequence;
            dayTwoDialogueIndex = 0;
            dayTwoFinished = onScenarioFinished;
            dialogueUi?.ShowBackground(true);
            StartDayTwoDialogue();
            return true;
        }

        public bool TryStartST03(
            Action onBaseMove,
            Action onEmilyUnlocked,
            Action onScenarioFinished)
        {
            if (!CanStartScenario())
            {
                return false;
            }

            ResolveDialogueManager();
            ResolveDialogueDatabase();
            ResolveTutorialManager();
            DialogueSequenceData sequence = dialogueDatabase != null
                ? dialogueDatabase.GetSequence(ST03ScenarioId)
                : null;
            // 13 for ST03. The NPC range is the last one, so its end bounds the whole sequence.
            const int requiredLineCount = ST03NpcLineStartIndex + ST03NpcLineCount;

            if (dialogueManager == null
                || tutorialManager == null
                || sequence == null
                || sequence.LineCount < requiredLineCount)
            {
                ReportMissingDialogueManager();
                if (!invalidST03SequenceWarningReported)
                {
                    invalidST03SequenceWarningReported = true;
                    Debug.LogWarning(
                        "ST03 could not start because its thirteen-line DialogueSequenceData or TutorialManager is missing.",
                        this);
                }
                return false;
            }

            // After BeginScenario, the per-run fields are reset, including the once-only flags, so
            // the base-move and unlock callbacks can fire again in this run.
            BeginScenario(null, false);
            activeFlow = ScenarioFlow.DayThreeEmily;
            st03Sequence = sequence;
            st03State = ST03State.OpeningDialogue;
            st03BaseMove = onBaseMove;
            st03UnlockEmily = onEmilyUnlocked;
            st03Finished = onScenarioFinished;
            st03BaseMoved = false;
            st03EmilyUnlocked = false;
            dialogueUi?.ShowBackground(true);
            dialogueManager.StartDialogue(
                st03Sequence,
                0,
                ST03OpeningLineCount);
            return true;
        }

        public bool TryStartST04(Action onScenarioFinished)
        {
            if (!CanStartScenario())
            {
                return false;
            }

            ResolveDialogueManager();
            ResolveDialogueDatabase();
            ResolveTutorialManager();
            DialogueSequenceData sequence = dialogueDatabase != null
                ? dialogueDatabase.GetSequence(ST04ScenarioId)
                : null;

            if (dialogueManager == null
                || tutorialManager == null
                || sequence == null
                || sequence.LineCount < ST04LineCount)
            {
                ReportMissingDialogueManager();
                if (!invalidST04SequenceWarningReported)
                {
                    invalidST04SequenceWarningReported = true;
                    Debug.LogWarning(
                        "ST04 could not start because its four-line DialogueSequenceData or TutorialManager is missing.",
                        this);
                }
                return false;
            }

            BeginScenario(null, false);
            // ST04 uses the DaySixNpc flow tag. HandleDialogueFinished sends its one finished
            // event to BeginST04Information.
            activeFlow = ScenarioFlow.DaySixNpc;
            st04Sequence = sequence;
            st04State = ST04State.Dialogue;
            st04Finished = onScenarioFinished;
            dialogueUi?.ShowBackground(true);
            dialogueManager.StartDialogue(st04Sequence, 0, ST04LineCount);
            return true;
        }

        public bool TryStartST05(
            Action onBaseMove,
            Action onMarcusUnlocked,
            Action onScenarioFinished)
        {
            if (!CanStartScenario())
            {
                return false;
            }

            ResolveDialogueManager();
            ResolveDialogueDatabase();
            ResolveTutorialManager();
            DialogueSequenceData sequence = dialogueDatabase != null
                ? dialogueDatabase.GetSequence(ST05ScenarioId)
                : null;
            // 13 for ST05: closing start 11 plus count 2.
            const int requiredLineCount = ST05ClosingStartIndex + ST05ClosingLineCount;

            if (dialogueManager == null
                || tutorialManager == null
                || sequence == null
                || sequence.LineCount < requiredLineCount)
            {
                ReportMissingDialogueManager();
                if (!invalidST05SequenceWarningReported)
                {
                    invalidST05SequenceWarningReported = true;
                    Debug.LogWarning(
                        "ST05 could not start because its thirteen-line DialogueSequenceData or TutorialManager is missing.",
                        this);
                }
                return false;
            }

            BeginScenario(null, false);
            activeFlow = ScenarioFlow.DayTenMarcus;
            st05Sequence = sequence;
            st05State = ST05State.OpeningDialogue;
            st05BaseMove = onBaseMove;
            st05UnlockMarcus = onMarcusUnlocked;
            st05Finished = onScenarioFinished;
            st05BaseMoved = false;
            st05MarcusUnlocked = false;
            dialogueUi?.ShowBackground(true);
            dialogueManager.StartDialogue(
                st05Sequence,
                0,
                ST05OpeningLineCount);
            return true;
        }

        public bool TryStartST06(
            Action onBaseMove,
            Action onSophiaUnlocked,
            Action onScenarioFinished)
        {
            if (!CanStartScenario())
            {
                return false;
            }

            ResolveDialogueManager();
            ResolveDialogueDatabase();
            ResolveTutorialManager();
            DialogueSequenceData sequence = dialogueDatabase != null
                ? dialogueDatabase.GetSequence(ST06ScenarioId)
                : null;
            // 13 for ST06: closing start 11 plus count 2.
            const int requiredLineCount = ST06ClosingStartIndex + ST06ClosingLineCount;

            if (dialogueManager == null
                || tutorialManager == null
                || sequence == null
                || sequence.LineCount < requiredLineCount)
            {
                ReportMissingDialogueManager();
                if (!invalidST06SequenceWarningReported)
                {
                    invalidST06SequenceWarningReported = true;
                    Debug.LogWarning(
                        "ST06 could not start because its thirteen-line DialogueSequenceData or TutorialManager is missing.",
                        this);
                }
                return false;
            }

            BeginScenario(null, false);
            activeFlow = ScenarioFlow.DayFifteenSophia;
            st06Sequence = sequence;
            st06State = ST06State.OpeningDialogue;
            st06BaseMove = onBaseMove;
            st06UnlockSophia = onSophiaUnlocked;
            st06Finished = onScenarioFinished;
            st06BaseMoved = false;
            st06SophiaUnlocked = false;
            dialogueUi?.ShowBackground(true);
            dialogueManager.StartDialogue(st06Sequence, 0, ST06OpeningLineCount);
            return true;
        }

        public bool TryStartST07(
            Action onBaseMove,
            Action onDanielUnlocked,
            Action onScenarioFinished)
        {
            if (!CanStartScenario())
            {
                return false;
            }

            ResolveDialogueManager();
            ResolveDialogueDatabase();
            ResolveTutorialManager();
            DialogueSequenceData sequence = dialogueDatabase != null
                ? dialogueDatabase.GetSequence(ST07ScenarioId)
                : null;
            // 14 for ST07: closing start 12 plus count 2.
            const int requiredLineCount = ST07ClosingStartIndex + ST07ClosingLineCount;

            if (dialogueManager == null
                || tutorialManager == null
                || sequence == null
                || sequence.LineCount < requiredLineCount)
            {
                ReportMissingDialogueManager();
                if (!invalidST07SequenceWarningReported)
                {
                    invalidST07SequenceWarningReported = true;
                    Debug.LogWarning(
                        "ST07 could not start because its fourteen-line DialogueSequenceData or TutorialManager is missing.",
                        this);
                }
                return false;
            }

            BeginScenario(null, false);
            activeFlow = ScenarioFlow.DayTwentyDaniel;
            st07Sequence = sequence;
            st07State = ST07State.OpeningDialogue;
            st07BaseMove = onBaseMove;
            st07UnlockDaniel = onDanielUnlocked;
            st07Finished = onScenarioFinished;
            st07BaseMoved = false;
            st07DanielUnlocked = false;
            dialogueUi?.ShowBackground(true);
            dialogueManager.StartDialogue(st07Sequence, 0, ST07OpeningLineCount);
            return true;
        }

        public bool TryStartST08(
            Action onRepairCompleted,
            Action onScenarioFinished)
        {
            if (!CanStartScenario())
            {
                return false;
            }

            ResolveDialogueManager();
            ResolveDialogueDatabase();
            DialogueSequenceData sequence = dialogueDatabase != null
                ? dialogueDatabase.GetSequence(ST08ScenarioId)
                : null;

            // ST08 and ST09 show no information panels, so they do not resolve or require a
            // TutorialManager.
            if (dialogueManager == null
                || sequence == null
                || sequence.LineCount < ST08LineCount)
            {
                ReportMissingDialogueManager();
                if (!invalidST08SequenceWarningReported)
                {
                    invalidST08SequenceWarningReported = true;
                    Debug.LogWarning(
                        "ST08 could not start because its ten-line DialogueSequenceData is missing.",
                        this);
                }
                return false;
            }

            BeginScenario(null, false);
            activeFlow = ScenarioFlow.DayTwentyFourRepair;
            st08Sequence = sequence;
            st08RepairCompleted = onRepairCompleted;
            st08Finished = onScenarioFinished;
            st08RepairCompletionReported = false;
            // The repair-completed callback runs at start, while the scenario is already marked
            // playing and before any line is shown. The flag keeps CompleteST08Scenario from
            // running it a second time.
            ReportST08RepairCompletion();
            dialogueUi?.ShowBackground(true);
            dialogueManager.StartDialogue(
                st08Sequence,
                0,
                ST08LineCount);
            return true;
        }

        public bool TryStartST09(Action onScenarioFinished)
        {
            if (!CanStartScenario())
            {
                return false;
            }

            ResolveDialogueManager();
            ResolveDialogueDatabase();
            DialogueSequenceData sequence = dialogueDatabase != null
                ? dialogueDatabase.GetSequence(ST09ScenarioId)
                : null;

            if (dialogueManager == null
                || sequence == null
                || sequence.LineCount < ST09LineCount)
            {
                ReportMissingDialogueManager();
                if (!invalidST09SequenceWarningReported)
                {
                    invalidST09SequenceWarningReported = true;
                    Debug.LogWarning(
                        "ST09 could not start because its thirteen-line DialogueSequenceData is missing.",
                        this);
                }
                return false;
            }

            BeginScenario(null, false);
            activeFlow = ScenarioFlow.DayTwentyFiveFinalDefense;
            st09Sequence = sequence;
            st09Finished = onScenarioFinished;
            dialogueUi?.ShowBackground(true);
            // All 13 lines play as one range. CompleteST09Scenario runs when that range finishes.
            dialogueManager.StartDialogue(st09Sequence, 0, ST09LineCount);
            return true;
        }
        /// <summary>
        /// Ends whatever scenario is running as a skip. Any open dialogue is closed without
        /// advancing the flow, and the matching Complete method then fires every pending callback.
        /// </summary>
        public void EndScenario()
        {
            HandleSkipRequested();
        }

        /// <summary>
        /// These context-menu entries start scenarios with null callbacks. Only the dialogue and
        /// panels play, and no base move, unlock or finish action is requested.
        /// </summary>
        [ContextMenu("Debug Start Scenario")]
        private void DebugStartScenario()
        {
            TryStartScenario();
        }

        [ContextMenu("Debug/Play ST02")]
        private void DebugStartST02()
        {
            TryStartST02(null);
        }

        [ContextMenu("Debug/Play ST03")]
        private void DebugStartST03()
        {
            TryStartST03(null, null, null);
        }

        [ContextMenu("Debug/Play ST04")]
        private void DebugStartST04()
        {
            TryStartST04(null);
        }

        [ContextMenu("Debug/Play ST05")]
        private void DebugStartST05()
        {
            TryStartST05(null, null, null);
        }

        [ContextMenu("Debug/Play ST06")]
        private void DebugStartST06()
        {
            TryStartST06(null, null, null);
        }

        [ContextMenu("Debug/Play ST07")]
        private void DebugStartST07()
        {
            TryStartST07(null, null, null);
        }

        [ContextMenu("Debug/Play ST08")]
        private void DebugStartST08()
        {
            TryStartST08(null, null);
        }

        [ContextMenu("Debug/Play ST09")]
        private void DebugStartST09()
        {
            TryStartST09(null);
        }

        private void OnDisable()
        {
            // Read before RestoreScenarioState clears both flags, so OnDestroy can still tell that
            // this manager had frozen time.
            restoreRunningTimeScaleOnDestroy = IsScenarioPlaying || hasSavedTimeScale;
            // The flow is cleared before the Clear methods stop fades and tutorials. Any callback
            // raised during that cleanup then fails its flow check and returns.
            activeFlow = ScenarioFlow.None;
            ClearDayOneRuntime(false);
            ClearDayTwoRuntime();
            ClearST03Runtime();
            ClearST04Runtime();
            ClearST05Runtime();
            ClearST06Runtime();
            ClearST07Runtime();
            ClearST08Runtime();
            ClearST09Runtime();
            // Restores time scale and input but passes false, so the UI object is left as it is.
            // The caller finish callbacks were nulled above and are not invoked.
            RestoreScenarioState(false);
        }

        private void OnDestroy()
        {
            // A destroy without an earlier disable still sees the live flags. After a disable, the
            // flag set by OnDisable carries that information.
            bool shouldRestoreRunningTimeScale = restoreRunningTimeScaleOnDestroy
                || IsScenarioPlaying
                || hasSavedTimeScale;
            activeFlow = ScenarioFlow.None;
            ClearDayOneRuntime(false);
            ClearDayTwoRuntime();
            ClearST03Runtime();
            ClearST04Runtime();
            ClearST05Runtime();
            ClearST06Runtime();
            ClearST07Runtime();
            ClearST08Runtime();
            ClearST09Runtime();
            RestoreScenarioState(false);
            // Covers a restored scale that is still zero. For example, if a scenario began while
            // time was already 0, previousTimeScale was 0 and the restore put 0 back, so time is
            // forced to 1 when the manager goes away.
            if (shouldRestoreRunningTimeScale && Time.timeScale <= 0f)
            {
                Time.timeScale = 1f;
            }

            // Unsubscribes from each object this instance subscribed to, so they no longer call
            // into a destroyed manager.
            if (dialogueManager != null)
            {
                dialogueManager.OnDialogueFinished -= HandleDialogueFinished;
            }

            if (dialogueUi != null)
            {
                dialogueUi.OnSkipRequested -= HandleSkipRequested;
            }

            if (tutorialManager != null)
            {
                tutorialManager.OnTutorialFinished -= HandleTutorialFinished;
            }

            if (Active == this)
            {
                Active = null;
            }
        }

        private bool CanStartScenario()
        {
            // Refuses to start outside play mode or while this component or its GameObject is
            // inactive. This warning is logged on every refusal.
            if (!Application.isPlaying || !isActiveAndEnabled)
            {
                Debug.LogWarning(
                    "Scenario cannot start while ScenarioManager is inactive.",
                    this);
                return false;
            }

            // The only other reason to refuse is a scenario already running. That case is reported
            // once until the next BeginScenario.
            if (!IsScenarioPlaying)
            {
                return true;
            }

            if (!duplicateStartWarningReported)
            {
                duplicateStartWarningReported = true;
                Debug.LogWarning("Scenario is already playing.", this);
            }

            return false;
        }

        private void BeginScenario(PlayerController player, bool playerRequired)
        {
            // Saved before time is set to 0. A scenario started at, say, timeScale 0.5 therefore
            // returns to 0.5 afterwards.
            previousTimeScale = Time.timeScale;
            hasSavedTimeScale = true;
            IsScenarioPlaying = true;
            duplicateStartWarningReported = false;

            if (player != null)
            {
                playerController = player;
            }

            ResolvePlayerController();
            controlledPlayer = playerController;
            if (controlledPlayer != null)
            {
                // The player's own input state is saved, so restoring does not turn on input that
                // was already off before the scenario.
                previousPlayerInputEnabled = controlledPlayer.InputEnabled;
                controlledPlayer.SetInputEnabled(false);
            }
            else if (playerRequired && !missingPlayerWarningReported)
            {
                missingPlayerWarningReported = true;
                Debug.LogWarning(
                    "Scenario PlayerController was not found. TimeScale and scenario UI will still be managed.",
                    this);
            }

            // Freezing is done after the player is resolved and before the UI is shown. Only the
            // day-one pickup and tutorial unfreeze time before the end.
            Time.timeScale = 0f;

            if (scenarioUiRoot != null)
            {
                scenarioUiRoot.SetActive(true);
            }
        }

        private void BeginWeaponPickup()
        {
            // The flow is switched before any fallback call below, because HandleWeaponAcquired
            // ignores calls outside DayOneWeaponPickup.
            activeFlow = ScenarioFlow.DayOneWeaponPickup;
            dialogueUi?.ShowDialogue(false);
            dialogueUi?.ShowTutorial(false);
            dialogueUi?.ShowBackground(false);
            // Time runs again and input is turned back on below, so the player can walk to the
            // pickup. previousTimeScale is not changed and is still the value restored at the end.
            Time.timeScale = 1f;

            // With no player, or when no pickup object could be created, the pickup step is
            // skipped and acquisition is handled at once.
            if (controlledPlayer == null)
            {
                HandleWeaponAcquired();
                return;
            }

            controlledPlayer.SetInputEnabled(true);
            weaponPickup = TutorialWeaponPickup.Create(controlledPlayer);
            if (weaponPickup == null)
            {
                HandleWeaponAcquired();
                return;
            }

            // The pickup reports back through OnAcquired. The handler is detached in
            // HandleWeaponAcquired or in ClearDayOneRuntime.
            weaponPickup.OnAcquired += HandleWeaponAcquired;
        }

        private void HandleWeaponAcquired()
        {
            // Ignores an acquisition that arrives after a skip has moved the flow on.
            if (activeFlow != ScenarioFlow.DayOneWeaponPickup)
            {
                return;
            }

            // Detaches the handler and drops the reference. The pickup object itself is not
            // destroyed here.
            if (weaponPickup != null)
            {
                weaponPickup.OnAcquired -= HandleWeaponAcquired;
                weaponPickup = null;
            }

            // The caller's weapon callback runs and the weapon is shown before the tutorial
            // starts.
            dayOneWeaponAcquired?.Invoke();
            controlledPlayer?.SetWeaponVisible(true);
            BeginTutorial();
        }

        private void BeginTutorial()
        {
            activeFlow = ScenarioFlow.DayOneTutorial;
            ResolveTutorialManager();
            // Without a TutorialManager the tutorial step is skipped and the completion lines play
            // directly.
            if (tutorialManager == null)
            {
                if (!missingTutorialManagerWarningReported)
                {
                    missingTutorialManagerWarningReported = true;
                    Debug.LogWarning(
                        "ST01 tutorial was skipped because TutorialManager was not found.",
                        this);
                }
                BeginCompletionDialogue();
                return;
            }

            // The tutorial gets the controlled player, which may be null when none was found.
            tutorialManager.SetPlayer(controlledPlayer);
            tutorialManager.StartTutorial(TutorialData.CreateDayOne());
            // If StartTutorial leaves nothing running, no finished event can be expected, so the
            // completion dialogue starts directly.
            if (!tutorialManager.IsTutorialRunning)
            {
                BeginCompletionDialogue();
            }
        }

        /// <summary>
        /// Subscribed for all flows but acts only during the day-one tutorial. A StopTutorial call
        /// made by another scenario therefore advances nothing.
        /// </summary>
        private void HandleTutorialFinished()
        {
            if (activeFlow == ScenarioFlow.DayOneTutorial)
            {
                Debug.Log("Day 1 tutorial objectives completed. Starting completion dialogue.", this);
                BeginCompletionDialogue();
            }
        }

        private void BeginCompletionDialogue()
        {
            activeFlow = ScenarioFlow.DayOneCompletion;
            controlledPlayer?.SetInputEnabled(false);
            Time.timeScale = 0f;
            dialogueUi?.ShowTutorial(false);
            dialogueUi?.ShowBackground(true);
            dialogueManager.StartDialogue(
                dayOneSequence,
                DayOneIntroLineCount,
                DayOneCompletionLineCount);
        }

        private void CompleteDayOneScenario()
        {
            // The callback is copied before ClearDayOneRuntime nulls the field. It is invoked
            // after RestoreScenarioState, so it runs with time and input restored and
            // IsScenarioPlaying false, free to start another scenario.
            Action callback = dayOneFinished;
            activeFlow = ScenarioFlow.None;
            // true shows the weapon again. This covers a skip during the intro, while the weapon
            // was still hidden.
            ClearDayOneRuntime(true);
            RestoreScenarioState(true);
            callback?.Invoke();
        }

        private void StartDayTwoDialogue()
        {
            // A flow other than day two, a missing sequence or an index outside 0 to 6 ends the
            // scenario instead of playing a line.
            if (activeFlow != ScenarioFlow.DayTwoPreparation
                || dayTwoSequence == null
                || dayTwoDialogueIndex < 0
                || dayTwoDialogueIndex >= DayTwoLineCount)
            {
                CompleteDayTwoScenario();
                return;
            }

            dialogueUi?.ShowTutorial(false);
            dialogueUi?.ShowBackground(true);
            // Plays exactly one line, the one at the current index.
            dialogueManager.StartDialogue(dayTwoSequence, dayTwoDialogueIndex, 1);
        }

        private void HandleDayTwoDialogueFinished()
        {
            if (dayTwoDialogueIndex >= 6)
            {
                CompleteDayTwoScenario();
                return;
            }

            if (dayTwoDialogueIndex == 0)
            {
                dayTwoDialogueIndex++;
                StartDayTwoDialogue();
                return;
            }

            ShowDayTwoInformation(dayTwoDialogueIndex);
        }

        /// <summary>
        /// Maps day-two indices 1 to 5 to a title and body for the tutorial manager's information
        /// panel.
        /// </summary>
        private void ShowDayTwoInformation(int dialogueIndex)
        {
            string title;
            string body;

            switch (dialogueIndex)
            {
                case 1:
                    title = "トークン";
                    body = "ゾンビを倒すとトークンを獲得します。\nトークンは武器、強化、修理などに使用します。";
                    break;

                case 2:
                    title = "補給";
                    body = "準備段階では、武器の購入や各種強化を行えます。\n購入に使用したトークンは元に戻せません。";
                    break;

                case 3:
                    title = "武器強化";
                    body = "武器ごとに威力、連射、装弾数、リロードなどを強化できます。\n強化内容は武器の種類によって異なります。";
                    break;

                case 4:
                    title = "防壁";
                    body = "修理すると失われた耐久力が回復します。\n強化すると最大耐久力が上昇します。";
                    break;

                case 5:
                    title = "通信設備強化";
                    body = "通信設備を強化すると、獲得トークンが増加します。\n同時に敵の出現数も増えるため、難易度が上昇します。";
                    break;

                default:
                    dayTwoDialogueIndex++;
                    StartDayTwoDialogue();
                    return;
            }

            // Closing the panel calls AdvanceDayTwoAfterInformation. The skip button is shown
            // again with each panel.
            tutorialManager.ShowInformation(title, body, AdvanceDayTwoAfterInformation);
            dialogueUi?.ShowSkipButton(true);
        }

        private void AdvanceDayTwoAfterInformation()
        {
            // Guards against a panel callback that arrives after a skip has already ended day two.
            if (activeFlow != ScenarioFlow.DayTwoPreparation)
            {
                return;
            }

            dayTwoDialogueIndex++;
            StartDayTwoDialogue();
        }

        private void CompleteDayTwoScenario()
        {
            // Same ordering as the other Complete methods: copy the callback, clear the fields,
            // restore state, then invoke.
            Action callback = dayTwoFinished;
            activeFlow = ScenarioFlow.None;
            ClearDayTwoRuntime();
            RestoreScenarioState(true);
            callback?.Invoke();
        }

        private void ClearDayTwoRuntime()
        {
            // Called on completion and on disable or destroy. StopTutorial is called even when day
            // two was not the running scenario.
            tutorialManager?.StopTutorial();
            dayTwoSequence = null;
            dayTwoDialogueIndex = 0;
            dayTwoFinished = null;
        }

        private void BeginST03BaseMove()
        {
            st03State = ST03State.MovingBase;
            // Dialogue and tutorial panels are hidden before the fade to opaque, and the base move
            // happens while the screen is covered.
            dialogueUi?.ShowDialogue(false);
            dialogueUi?.ShowTutorial(false);
            dialogueUi?.ShowSkipButton(true);
            // The fade out ends in HandleST03FadeOutCompleted, which moves the base and fades back
            // in.
            dialogueUi?.FadeTo(1f, ST03FadeDuration, HandleST03FadeOutCompleted);
        }

        private void HandleST03FadeOutCompleted()
        {
            // Both fade callbacks check the flow and state, so a fade that finishes after a skip
            // or cleanup does nothing.
            if (activeFlow != ScenarioFlow.DayThreeEmily
                || st03State != ST03State.MovingBase)
            {
                return;
            }

            PerformST03BaseMove();
            // The fade back to clear ends in ResumeST03AfterBaseMove.
            dialogueUi?.FadeTo(0f, ST03FadeDuration, ResumeST03AfterBaseMove);
        }

        private void ResumeST03AfterBaseMove()
        {
            if (activeFlow != ScenarioFlow.DayThreeEmily
                || st03State != ST03State.MovingBase)
            {
                return;
            }

            st03State = ST03State.MeetingDialogue;
            dialogueUi?.ShowBackground(true);
            dialogueManager.StartDialogue(
                st03Sequence,
                ST03MeetingStartIndex,
                ST03MeetingLineCount);
        }

        private void BeginST03NpcDialogue()
        {
            UnlockST03Emily();
            st03State = ST03State.NpcDialogue;
            dialogueManager.StartDialogue(
                st03Sequence,
                ST03NpcLineStartIndex,
                ST03NpcLineCount);
        }

        private void BeginST03Information()
        {
            // Four information panels follow in a chain. Each opens the next from its close
            // callback, and the last one closes into CompleteST03Scenario.
            st03State = ST03State.BaseInformation;
            tutorialManager.ShowInformation(
                "拠点移動",
                "防衛拠点は5日ごとに移動します。\n新しい拠点では、建物の階数や防衛地点が変化します。",
                ShowST03SurvivorInformation);
            dialogueUi?.ShowSkipButton(true);
        }

        private void ShowST03SurvivorInformation()
        {
            // Each panel step checks the flow, so a close callback that arrives after a skip opens
            // nothing further.
            if (activeFlow != ScenarioFlow.DayThreeEmily)
            {
                return;
            }

            st03State = ST03State.SurvivorInformation;
            tutorialManager.ShowInformation(
                "生存者",
                "救助した生存者は拠点の仲間になります。\nNPC専用武器を500トークンで購入すると、防衛要員として戦闘へ参加します。",
                ShowST03EmilyInformation);
            dialogueUi?.ShowSkipButton(true);
        }

        private void ShowST03EmilyInformation()
        {
            if (activeFlow != ScenarioFlow.DayThreeEmily)
            {
                return;
            }

            st03State = ST03State.EmilyInformation;
            tutorialManager.ShowInformation(
                "エミリー",
                "エミリーが仲間になりました。\nNPC専用スナイパーライフルを500トークンで購入すると戦闘へ参加します。",
                ShowST03PlacementInformation);
            dialogueUi?.ShowSkipButton(true);
        }

        private void ShowST03PlacementInformation()
        {
            if (activeFlow != ScenarioFlow.DayThreeEmily)
            {
                return;
            }

            st03State = ST03State.PlacementInformation;
            tutorialManager.ShowInformation(
                "NPC配置",
                "加入済みで500トークンのNPC専用武器を支給した生存者は、戦闘開始時に専用の配置地点へ自動配置されます。\n配置先がない拠点では、その生存者は出撃しません。",
                CompleteST03Scenario);
            dialogueUi?.ShowSkipButton(true);
        }

        private void PerformST03BaseMove()
        {
            // The flag is set before invoking, so the callback runs once even when
            // CompleteST03Scenario reaches this method again.
            if (st03BaseMoved)
            {
                return;
            }

            st03BaseMoved = true;
            st03BaseMove?.Invoke();
        }

        private void UnlockST03Emily()
        {
            if (st03EmilyUnlocked)
            {
                return;
            }

            st03EmilyUnlocked = true;
            st03UnlockEmily?.Invoke();
        }

        /// <summary>
        /// The flow check makes a second completion, for example a last panel closing after a skip,
        /// do nothing.
        /// </summary>
        private void CompleteST03Scenario()
        {
            if (activeFlow != ScenarioFlow.DayThreeEmily)
            {
                return;
            }

            // Runs the base move and unlock if a skip came before them, so a skipped ST03 ends in
            // the same game state as a played one.
            PerformST03BaseMove();
            UnlockST03Emily();
            st03State = ST03State.Completed;
            Action callback = st03Finished;
            activeFlow = ScenarioFlow.None;
            ClearST03Runtime();
            RestoreScenarioState(true);
            callback?.Invoke();
        }

        private void ClearST03Runtime()
        {
            // Stops a base-move fade still in progress. The flow checks in the fade callbacks
            // cover any callback that still arrives.
            dialogueUi?.CancelFade();
            tutorialManager?.StopTutorial();
            st03Sequence = null;
            st03State = ST03State.None;
            st03BaseMove = null;
            st03UnlockEmily = null;
            st03Finished = null;
            st03BaseMoved = false;
            st03EmilyUnlocked = false;
        }

        private void BeginST04Information()
        {
            // The state check makes a second finished event during the panel a no-op, so the panel
            // is not opened twice.
            if (activeFlow != ScenarioFlow.DaySixNpc
                || st04State != ST04State.Dialogue)
            {
                return;
            }

            st04State = ST04State.Information;
            // The single panel closes into CompleteST04Scenario.
            tutorialManager.ShowInformation(
                "NPC",
                "NPC専用武器を500トークンで購入したNPCは、自動で敵を攻撃します。\n\n移動指示がない限り、配置地点で戦います。\nエミリーには数字キーの1で移動指示を出せます。\n\n生存している限り戦闘へ参加します。",
                CompleteST04Scenario);
            dialogueUi?.ShowSkipButton(true);
        }

        private void CompleteST04Scenario()
        {
            if (activeFlow != ScenarioFlow.DaySixNpc)
            {
                return;
            }

            // ST04 has no base-move or unlock callbacks, so completion only ends the scenario and
            // reports finish.
            st04State = ST04State.Completed;
            Action callback = st04Finished;
            activeFlow = ScenarioFlow.None;
            ClearST04Runtime();
            RestoreScenarioState(true);
            callback?.Invoke();
        }

        private void ClearST04Runtime()
        {
            tutorialManager?.StopTutorial();
            st04Sequence = null;
            st04State = ST04State.None;
            st04Finished = null;
        }

        private void BeginST05BaseMove()
        {
            st05State = ST05State.MovingBase;
            dialogueUi?.ShowDialogue(false);
            dialogueUi?.ShowTutorial(false);
            dialogueUi?.ShowSkipButton(true);
            // Without a DialogueUI the fades are skipped by calling the next handler directly.
            if (dialogueUi != null)
            {
                dialogueUi.FadeTo(1f, ST05FadeDuration, HandleST05FadeOutCompleted);
            }
            else
            {
                HandleST05FadeOutCompleted();
            }
        }

        private void HandleST05FadeOutCompleted()
        {
            if (activeFlow != ScenarioFlow.DayTenMarcus
                || st05State != ST05State.MovingBase)
            {
                return;
            }

            PerformST05BaseMove();
            if (dialogueUi != null)
            {
                dialogueUi.FadeTo(0f, ST05FadeDuration, ResumeST05AfterBaseMove);
            }
            else
            {
                ResumeST05AfterBaseMove();
            }
        }

        private void ResumeST05AfterBaseMove()
        {
            if (activeFlow != ScenarioFlow.DayTenMarcus
                || st05State != ST05State.MovingBase)
            {
                return;
            }

            st05State = ST05State.MeetingDialogue;
            dialogueUi?.ShowBackground(true);
            dialogueManager.StartDialogue(
                st05Sequence,
                ST05MeetingStartIndex,
                ST05MeetingLineCount);
        }

        private void BeginST05Information()
        {
            UnlockST05Marcus();
            st05State = ST05State.CompanionInformation;
            tutorialManager.ShowInformation(
                "新しい仲間",
                "マーカスが仲間になりました。\n\nNPC専用ショットガンを500トークンで購入すると\n戦闘へ参加します。",
                ShowST05ShotgunInformation);
            dialogueUi?.ShowSkipButton(true);
        }

        private void ShowST05ShotgunInformation()
        {
            if (activeFlow != ScenarioFlow.DayTenMarcus)
            {
                return;
            }

            st05State = ST05State.ShotgunInformation;
            tutorialManager.ShowInformation(
                "ショットガン",
                "ショットガンは近距離で高い威力を発揮します。\n\n複数の敵をまとめて攻撃できます。",
                BeginST05ClosingDialogue);
            dialogueUi?.ShowSkipButton(true);
        }

        private void BeginST05ClosingDialogue()
        {
            // Reached from the second panel's close. A stale close after a skip fails the flow
            // check.
            if (activeFlow != ScenarioFlow.DayTenMarcus)
            {
                return;
            }

            st05State = ST05State.ClosingDialogue;
            dialogueUi?.ShowTutorial(false);
            dialogueUi?.ShowBackground(true);
            dialogueManager.StartDialogue(
                st05Sequence,
                ST05ClosingStartIndex,
                ST05ClosingLineCount);
        }

        private void PerformST05BaseMove()
        {
            if (st05BaseMoved)
            {
                return;
            }

            st05BaseMoved = true;
            st05BaseMove?.Invoke();
        }

        private void UnlockST05Marcus()
        {
            if (st05MarcusUnlocked)
            {
                return;
            }

            st05MarcusUnlocked = true;
            st05UnlockMarcus?.Invoke();
        }

        private void CompleteST05Scenario()
        {
            if (activeFlow != ScenarioFlow.DayTenMarcus)
            {
                return;
            }

            // Fires the base move and unlock still pending when the scenario was skipped.
            PerformST05BaseMove();
            UnlockST05Marcus();
            st05State = ST05State.Completed;
            Action callback = st05Finished;
            activeFlow = ScenarioFlow.None;
            ClearST05Runtime();
            RestoreScenarioState(true);
            callback?.Invoke();
        }

        private void ClearST05Runtime()
        {
            // Also clears the once-only flags, so the next ST05 run starts from scratch.
            dialogueUi?.CancelFade();
            tutorialManager?.StopTutorial();
            st05Sequence = null;
            st05State = ST05State.None;
            st05BaseMove = null;
            st05UnlockMarcus = null;
            st05Finished = null;
            st05BaseMoved = false;
            st05MarcusUnlocked = false;
        }

        private void BeginST06BaseMove()
        {
            st06State = ST06State.MovingBase;
            dialogueUi?.ShowDialogue(false);
            dialogueUi?.ShowTutorial(false);
            dialogueUi?.ShowSkipButton(true);
            if (dialogueUi != null)
            {
                dialogueUi.FadeTo(1f, ST06FadeDuration, HandleST06FadeOutCompleted);
            }
            else
            {
                HandleST06FadeOutCompleted();
            }
        }

        private void HandleST06FadeOutCompleted()
        {
            if (activeFlow != ScenarioFlow.DayFifteenSophia
                || st06State != ST06State.MovingBase)
            {
                return;
            }

            PerformST06BaseMove();
            if (dialogueUi != null)
            {
                dialogueUi.FadeTo(0f, ST06FadeDuration, ResumeST06AfterBaseMove);
            }
            else
            {
                ResumeST06AfterBaseMove();
            }
        }

        private void ResumeST06AfterBaseMove()
        {
            if (activeFlow != ScenarioFlow.DayFifteenSophia
                || st06State != ST06State.MovingBase)
            {
                return;
            }

            st06State = ST06State.MeetingDialogue;
            dialogueUi?.ShowBackground(true);
            dialogueManager.StartDialogue(
                st06Sequence,
                ST06MeetingStartIndex,
                ST06MeetingLineCount);
        }

        private void BeginST06Information()
        {
            UnlockST06Sophia();
            st06State = ST06State.CompanionInformation;
            tutorialManager.ShowInformation(
                "新しい仲間",
                "ソフィアが仲間になりました。\n\nNPC専用アサルトライフルを500トークンで購入すると\n戦闘へ参加します。",
                ShowST06AssaultRifleInformation);
            dialogueUi?.ShowSkipButton(true);
        }

        private void ShowST06AssaultRifleInformation()
        {
            if (activeFlow != ScenarioFlow.DayFifteenSophia)
            {
                return;
            }

            st06State = ST06State.AssaultRifleInformation;
            tutorialManager.ShowInformation(
                "アサルトライフル",
                "アサルトライフルは威力と連射のバランスに優れています。\n\n幅広い状況で安定した戦力になります。",
                BeginST06ClosingDialogue);
            dialogueUi?.ShowSkipButton(true);
        }

        private void BeginST06ClosingDialogue()
        {
            if (activeFlow != ScenarioFlow.DayFifteenSophia)
            {
                return;
            }

            st06State = ST06State.ClosingDialogue;
            dialogueUi?.ShowTutorial(false);
            dialogueUi?.ShowBackground(true);
            dialogueManager.StartDialogue(
                st06Sequence,
                ST06ClosingStartIndex,
                ST06ClosingLineCount);
        }

        private void PerformST06BaseMove()
        {
            if (st06BaseMoved)
            {
                return;
            }

            st06BaseMoved = true;
            st06BaseMove?.Invoke();
        }

        private void UnlockST06Sophia()
        {
            if (st06SophiaUnlocked)
            {
                return;
            }

            st06SophiaUnlocked = true;
            st06UnlockSophia?.Invoke();
        }

        private void CompleteST06Scenario()
        {
            if (activeFlow != ScenarioFlow.DayFifteenSophia)
            {
                return;
            }

            // Fires the base move and unlock still pending when the scenario was skipped.
            PerformST06BaseMove();
            UnlockST06Sophia();
            st06State = ST06State.Completed;
            Action callback = st06Finished;
            activeFlow = ScenarioFlow.None;
            ClearST06Runtime();
            RestoreScenarioState(true);
            callback?.Invoke();
        }

        private void ClearST06Runtime()
        {
            dialogueUi?.CancelFade();
            tutorialManager?.StopTutorial();
            st06Sequence = null;
            st06State = ST06State.None;
            st06BaseMove = null;
            st06UnlockSophia = null;
            st06Finished = null;
            st06BaseMoved = false;
            st06SophiaUnlocked = false;
        }

        private void BeginST07BaseMove()
        {
            st07State = ST07State.MovingBase;
            dialogueUi?.ShowDialogue(false);
            dialogueUi?.ShowTutorial(false);
            dialogueUi?.ShowSkipButton(true);
            if (dialogueUi != null)
            {
                dialogueUi.FadeTo(1f, ST07FadeDuration, HandleST07FadeOutCompleted);
            }
            else
            {
                HandleST07FadeOutCompleted();
            }
        }

        private void HandleST07FadeOutCompleted()
        {
            if (activeFlow != ScenarioFlow.DayTwentyDaniel
                || st07State != ST07State.MovingBase)
            {
                return;
            }

            PerformST07BaseMove();
            if (dialogueUi != null)
            {
                dialogueUi.FadeTo(0f, ST07FadeDuration, ResumeST07AfterBaseMove);
            }
            else
            {
                ResumeST07AfterBaseMove();
            }
        }

        private void ResumeST07AfterBaseMove()
        {
            if (activeFlow != ScenarioFlow.DayTwentyDaniel
                || st07State != ST07State.MovingBase)
            {
                return;
            }

            st07State = ST07State.MeetingDialogue;
            dialogueUi?.ShowBackground(true);
            dialogueManager.StartDialogue(
                st07Sequence,
                ST07MeetingStartIndex,
                ST07MeetingLineCount);
        }

        private void BeginST07Information()
        {
            UnlockST07Daniel();
            st07State = ST07State.CompanionInformation;
            tutorialManager.ShowInformation(
                "新しい仲間",
                "ダニエルが仲間になりました。\n\nNPC専用サブマシンガンを500トークンで購入すると\n戦闘へ参加します。",
                ShowST07RepairInformation);
            dialogueUi?.ShowSkipButton(true);
        }

        private void ShowST07RepairInformation()
        {
            if (activeFlow != ScenarioFlow.DayTwentyDaniel)
            {
                return;
            }

            st07State = ST07State.RepairInformation;
            tutorialManager.ShowInformation(
                "通信設備修理",
                "Day21から通信設備修理が始まります。\n\nDay24終了まで通信設備を守り切ってください。",
                BeginST07ClosingDialogue);
            dialogueUi?.ShowSkipButton(true);
        }

        private void BeginST07ClosingDialogue()
        {
            if (activeFlow != ScenarioFlow.DayTwentyDaniel)
            {
                return;
            }

            st07State = ST07State.ClosingDialogue;
            dialogueUi?.ShowTutorial(false);
            dialogueUi?.ShowBackground(true);
            dialogueManager.StartDialogue(
                st07Sequence,
                ST07ClosingStartIndex,
                ST07ClosingLineCount);
        }

        private void PerformST07BaseMove()
        {
            if (st07BaseMoved)
            {
                return;
            }

            st07BaseMoved = true;
            st07BaseMove?.Invoke();
        }

        private void UnlockST07Daniel()
        {
            if (st07DanielUnlocked)
            {
                return;
            }

            st07DanielUnlocked = true;
            st07UnlockDaniel?.Invoke();
        }

        private void CompleteST07Scenario()
        {
            if (activeFlow != ScenarioFlow.DayTwentyDaniel)
            {
                return;
            }

            // Fires the base move and unlock still pending when the scenario was skipped.
            PerformST07BaseMove();
            UnlockST07Daniel();
            st07State = ST07State.Completed;
            Action callback = st07Finished;
            activeFlow = ScenarioFlow.None;
            ClearST07Runtime();
            RestoreScenarioState(true);
            callback?.Invoke();
        }

        private void ClearST07Runtime()
        {
            dialogueUi?.CancelFade();
            tutorialManager?.StopTutorial();
            st07Sequence = null;
            st07State = ST07State.None;
            st07BaseMove = null;
            st07UnlockDaniel = null;
            st07Finished = null;
            st07BaseMoved = false;
            st07DanielUnlocked = false;
        }

        private void ReportST08RepairCompletion()
        {
            // Once-only: the flag is set before invoking, so the start call and the completion
            // call together produce one callback.
            if (st08RepairCompletionReported)
            {
                return;
            }

            st08RepairCompletionReported = true;
            st08RepairCompleted?.Invoke();
        }

        private void CompleteST08Scenario()
        {
            if (activeFlow != ScenarioFlow.DayTwentyFourRepair)
            {
                return;
            }

            // Normally a no-op, since TryStartST08 has already reported the repair. The callback
            // is then copied, the fields cleared and state restored before the finish callback
            // runs.
            ReportST08RepairCompletion();
            Action callback = st08Finished;
            activeFlow = ScenarioFlow.None;
            ClearST08Runtime();
            RestoreScenarioState(true);
            callback?.Invoke();
        }

        private void ClearST08Runtime()
        {
            // Resetting the flag lets the next ST08 run report its repair again.
            st08Sequence = null;
            st08RepairCompleted = null;
            st08Finished = null;
            st08RepairCompletionReported = false;
        }

        private void CompleteST09Scenario()
        {
            if (activeFlow != ScenarioFlow.DayTwentyFiveFinalDefense)
            {
                return;
            }

            // ST09 has no intermediate callbacks, so completion only restores state and reports
            // finish.
            Action callback = st09Finished;
            activeFlow = ScenarioFlow.None;
            ClearST09Runtime();
            RestoreScenarioState(true);
            callback?.Invoke();
        }

        private void ClearST09Runtime()
        {
            st09Sequence = null;
            st09Finished = null;
        }

        private void ClearDayOneRuntime(bool keepWeaponVisible)
        {
            // A pickup still waiting at a skip or at shutdown is detached from
            // HandleWeaponAcquired and then destroyed.
            if (weaponPickup != null)
            {
                weaponPickup.OnAcquired -= HandleWeaponAcquired;
                Destroy(weaponPickup.gameObject);
                weaponPickup = null;
            }

            tutorialManager?.StopTutorial();

            if (keepWeaponVisible)
            {
                controlledPlayer?.SetWeaponVisible(true);
            }

            dayOneSequence = null;
            dayOneWeaponAcquired = null;
            dayOneFinished = null;
        }

        private void RestoreScenarioState(bool hideUi)
        {
            // Returns early once everything has been restored. For example, OnDisable restores,
            // and a later call from OnDestroy returns at once.
            if (!IsScenarioPlaying && !hasSavedTimeScale)
            {
                return;
            }

            IsScenarioPlaying = false;

            // Completion paths pass true and hide the UI. OnDisable and OnDestroy pass false.
            if (hideUi && scenarioUiRoot != null)
            {
                scenarioUiRoot.SetActive(false);
            }

            if (controlledPlayer != null)
            {
                // Puts back the input state saved in BeginScenario, not simply true.
                controlledPlayer.SetInputEnabled(previousPlayerInputEnabled);
            }

            controlledPlayer = null;

            // Time is restored only when a value was saved, and the flag is cleared so a second
            // restore cannot apply a stale value.
            if (hasSavedTimeScale)
            {
                Time.timeScale = previousTimeScale;
                hasSavedTimeScale = false;
            }
        }

        private void ResolvePlayerController()
        {
            if (playerController == null)
            {
                // Scene-wide search, used only when no player is stored.
                playerController = FindAnyObjectByType<PlayerController>();
            }
        }

        private void ResolveDialogueManager()
        {
            // An existing manager returns early, so the subscription below only happens for a
            // newly found manager.
            if (dialogueManager != null)
            {
                return;
            }

            // Looks under the parent first, including inactive objects, and then across the scene.
            if (transform.parent != null)
            {
                dialogueManager = transform.parent.GetComponentInChildren<DialogueManager>(true);
            }

            if (dialogueManager == null)
            {
                dialogueManager = FindAnyObjectByType<DialogueManager>(FindObjectsInactive.Include);
            }

            if (dialogueManager != null)
            {
                dialogueManager.OnDialogueFinished += HandleDialogueFinished;
            }
        }

        private void ResolveDialogueDatabase()
        {
            if (dialogueDatabase != null)
            {
                return;
            }

            if (transform.parent != null)
            {
                dialogueDatabase = transform.parent.GetComponentInChildren<DialogueDatabase>(true);
            }

            if (dialogueDatabase == null)
            {
                dialogueDatabase = FindAnyObjectByType<DialogueDatabase>(FindObjectsInactive.Include);
            }
        }

        private void ResolveTutorialManager()
        {
            // The parent search, scene search and AddComponent fallback run in that order, each
            // only while nothing has been found.
            if (tutorialManager == null && transform.parent != null)
            {
                tutorialManager = transform.parent.GetComponentInChildren<TutorialManager>(true);
            }

            if (tutorialManager == null)
            {
                tutorialManager = FindAnyObjectByType<TutorialManager>(FindObjectsInactive.Include);
            }

            if (tutorialManager == null)
            {
                tutorialManager = gameObject.AddComponent<TutorialManager>();
            }

            // Removes the handler before adding it, so repeated calls from Awake and each TryStart
            // leave exactly one subscription.
            tutorialManager.OnTutorialFinished -= HandleTutorialFinished;
            tutorialManager.OnTutorialFinished += HandleTutorialFinished;
        }

        private void HandleDialogueFinished()
        {
            // Ignored when nothing is playing or while a skip is ending the dialogue.
            if (!IsScenarioPlaying || suppressDialogueFinished)
            {
                return;
            }

            // Dispatch on the top-level flow. Scenarios with several dialogue ranges pass on to a
            // handler that switches on their own state.
            switch (activeFlow)
            {
                case ScenarioFlow.DayOneIntro:
                    BeginWeaponPickup();
                    break;

                case ScenarioFlow.DayOneCompletion:
                    CompleteDayOneScenario();
                    break;

                case ScenarioFlow.DayTwoPreparation:
                    HandleDayTwoDialogueFinished();
                    break;

                case ScenarioFlow.DayThreeEmily:
                    HandleST03DialogueFinished();
                    break;

                case ScenarioFlow.DaySixNpc:
                    BeginST04Information();
                    break;

                case ScenarioFlow.DayTenMarcus:
                    HandleST05DialogueFinished();
                    break;

                case ScenarioFlow.DayFifteenSophia:
                    HandleST06DialogueFinished();
                    break;

                case ScenarioFlow.DayTwentyDaniel:
                    HandleST07DialogueFinished();
                    break;

                case ScenarioFlow.DayTwentyFourRepair:
                    CompleteST08Scenario();
                    break;

                case ScenarioFlow.DayTwentyFiveFinalDefense:
                    CompleteST09Scenario();
                    break;

                default:
                    // Covers DebugDialogue and any flow without its own case: the scenario simply
                    // ends and the UI is hidden.
                    activeFlow = ScenarioFlow.None;
                    RestoreScenarioState(true);
                    break;
            }
        }

        private void HandleST03DialogueFinished()
        {
            // Only the three dialogue states advance. A stray finished event during a fade or
            // panel state is ignored.
            switch (st03State)
            {
                case ST03State.OpeningDialogue:
                    BeginST03BaseMove();
                    break;
                case ST03State.MeetingDialogue:
                    BeginST03NpcDialogue();
                    break;
                case ST03State.NpcDialogue:
                    BeginST03Information();
                    break;
            }
        }

        private void HandleST05DialogueFinished()
        {
            // Opening leads to the base move, meeting to the panels, and closing to completion.
            // Other states are ignored.
            switch (st05State)
            {
                case ST05State.OpeningDialogue:
                    BeginST05BaseMove();
                    break;
                case ST05State.MeetingDialogue:
                    BeginST05Information();
                    break;
                case ST05State.ClosingDialogue:
                    CompleteST05Scenario();
                    break;
            }
        }

        private void HandleST06DialogueFinished()
        {
            // Same mapping as ST05: opening, meeting, then closing. Other states are ignored.
            switch (st06State)
            {
                case ST06State.OpeningDialogue:
                    BeginST06BaseMove();
                    break;
                case ST06State.MeetingDialogue:
                    BeginST06Information();
                    break;
                case ST06State.ClosingDialogue:
                    CompleteST06Scenario();
                    break;
            }
        }

        private void HandleST07DialogueFinished()
        {
            // Same mapping as ST05 and ST06. Other states are ignored.
            switch (st07State)
            {
                case ST07State.OpeningDialogue:
                    BeginST07BaseMove();
                    break;
                case ST07State.MeetingDialogue:
                    BeginST07Information();
                    break;
                case ST07State.ClosingDialogue:
                    CompleteST07Scenario();
                    break;
            }
        }

        private void HandleSkipRequested()
        {
            if (!IsScenarioPlaying)
            {
                return;
            }

            // The dialogue is ended with suppression on, so its finished event cannot start the
            // next step, and the flag is cleared at once afterwards.
            suppressDialogueFinished = true;
            if (dialogueManager != null && dialogueManager.IsDialoguePlaying)
            {
                dialogueManager.EndDialogue();
            }
            suppressDialogueFinished = false;
            // Stops any running tutorial or panel work before the Complete method runs.
            tutorialManager?.StopTutorial();

            // Every day-one step, including the pickup and the tutorial, completes the scenario as
            // a whole.
            if (activeFlow == ScenarioFlow.DayOneIntro
                || activeFlow == ScenarioFlow.DayOneWeaponPickup
                || activeFlow == ScenarioFlow.DayOneTutorial
                || activeFlow == ScenarioFlow.DayOneCompletion)
            {
                CompleteDayOneScenario();
                return;
            }

            if (activeFlow == ScenarioFlow.DayTwoPreparation)
            {
                CompleteDayTwoScenario();
                return;
            }

            if (activeFlow == ScenarioFlow.DayThreeEmily)
            {
                CompleteST03Scenario();
                return;
            }

            if (activeFlow == ScenarioFlow.DaySixNpc)
            {
                CompleteST04Scenario();
                return;
            }

            if (activeFlow == ScenarioFlow.DayTenMarcus)
            {
                CompleteST05Scenario();
                return;
            }

            if (activeFlow == ScenarioFlow.DayFifteenSophia)
            {
                CompleteST06Scenario();
                return;
            }

            if (activeFlow == ScenarioFlow.DayTwentyDaniel)
            {
                CompleteST07Scenario();
                return;
            }

            if (activeFlow == ScenarioFlow.DayTwentyFourRepair)
            {
                CompleteST08Scenario();
                return;
            }

            if (activeFlow == ScenarioFlow.DayTwentyFiveFinalDefense)
            {
                CompleteST09Scenario();
                return;
            }

            // DebugDialogue and any other flow end here without a finish callback.
            activeFlow = ScenarioFlow.None;
            RestoreScenarioState(true);
        }

        private void ReportMissingDialogueManager()
        {
            // Logs only when the manager is really missing, and only once for this instance.
            if (dialogueManager != null || missingDialogueManagerWarningReported)
            {
                return;
            }

            missingDialogueManagerWarningReported = true;
            Debug.LogWarning(
                "Scenario DialogueManager is missing. The scenario cannot display dialogue.",
                this);
        }

        /// <summary>
        /// ST03 steps in order. MovingBase covers both fade halves, and the four Information values
        /// track the chained panels.
        /// </summary>
        private enum ST03State
        {
            None = 0,
            OpeningDialogue = 1,
            MovingBase = 2,
            MeetingDialogue = 3,
            NpcDialogue = 4,
            BaseInformation = 5,
            SurvivorInformation = 6,
            EmilyInformation = 7,
            PlacementInformation = 8,
            Completed = 9
        }

        /// <summary>
        /// ST04 steps: its one dialogue range, the single panel, then done.
        /// </summary>
        private enum ST04State
        {
            None = 0,
            Dialogue = 1,
            Information = 2,
            Completed = 3
        }

        /// <summary>
        /// ST05 steps. CompanionInformation and ShotgunInformation are the two panels between the
        /// meeting and closing ranges.
        /// </summary>
        private enum ST05State
        {
            None = 0,
            OpeningDialogue = 1,
            MovingBase = 2,
            MeetingDialogue = 3,
            CompanionInformation = 4,
            ShotgunInformation = 5,
            ClosingDialogue = 6,
            Completed = 7
        }

        /// <summary>
        /// ST06 steps, in the same order as ST05.
        /// </summary>
        private enum ST06State
        {
            None = 0,
            OpeningDialogue = 1,
            MovingBase = 2,
            MeetingDialogue = 3,
            CompanionInformation = 4,
            AssaultRifleInformation = 5,
            ClosingDialogue = 6,
            Completed = 7
        }

        /// <summary>
        /// ST07 steps, in the same order as ST05.
        /// </summary>
        private enum ST07State
        {
            None = 0,
            OpeningDialogue = 1,
            MovingBase = 2,
            MeetingDialogue = 3,
            CompanionInformation = 4,
            RepairInformation = 5,
            ClosingDialogue = 6,
            Completed = 7
        }

        /// <summary>
        /// DayOneIntro to DayOneCompletion are the four steps of one scenario. Each later value is
        /// one whole scenario, with finer progress kept in its own state enum or, for day two, an
        /// index.
        /// </summary>
        private enum ScenarioFlow
        {
            None = 0,
            DebugDialogue = 1,
            DayOneIntro = 2,
            DayOneWeaponPickup = 3,
            DayOneTutorial = 4,
            DayOneCompletion = 5,
            DayTwoPreparation = 6,
            DayThreeEmily = 7,
            DaySixNpc = 8,
            DayTenMarcus = 9,
            DayFifteenSophia = 10,
            DayTwentyDaniel = 11,
            DayTwentyFourRepair = 12,
            DayTwentyFiveFinalDefense = 13
        }
    }
}
