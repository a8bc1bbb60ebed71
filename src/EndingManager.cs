/*
 * Plays the game's ending as a chain of timed phases over the dialogue UI, with world time frozen
 * and player input switched off. BeginEnding checks that the dialogue manager, UI and a nine-line
 * ending sequence exist, saves the time scale and input state, builds its overlay objects once
 * under the dialogue UI, and hooks the dialogue-finished event. Each phase hands off to the next
 * through a fade callback, a coroutine held in sequenceRoutine, or that event: rescue fade with
 * the helicopter cue, the clear screen, the dialogue, scrolling credits timed to the ending music,
 * then the thank-you screen. The phase field gates some late callbacks, and CleanupEnding restores
 * what was saved at the start, whether playback completes or the component is disabled. Debug
 * playback starts at the dialogue and skips the final title transition.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZombieDefense
{
    [DisallowMultipleComponent]
    public sealed class EndingManager : MonoBehaviour
    {
        /// <summary>
        /// Sequence id looked up in DialogueDatabase; the ending will not start if no sequence is
        /// found for it.
        /// </summary>
        private const string EndingScenarioId = "ENDING";
        private const string EndingBackgroundResourcePath = "ils/ending";
        /// <summary>
        /// Used twice: as the minimum line count ResolveDependencies demands and as the number of
        /// lines StartDialogue plays from index 0, so a longer sequence only has its first nine
        /// lines shown.
        /// </summary>
        private const int DialogueLineCount = 9;

        /// <summary>
        /// Rich-text markup for TextMeshPro; PrepareCreditLayout measures this string to size the
        /// scrolling content, so adding sections lengthens the scroll distance without other layout
        /// changes.
        /// </summary>
        private const string CreditText =
            "<size=48><b>ゾンビット ラストスタンド</b></size>\n\n\n" +
            "<size=30><b>Created by</b></size>\n\nSample Studio\n\n\n" +
            "<size=30><b>Programming</b></size>\n\nSample Studio\n\n\n" +
            "<size=30><b>Game Design</b></size>\n\nSample Studio\n\n\n" +
            "<size=30><b>Pixel Art</b></size>\n\nSample Studio\n\n\n" +
            "<size=30><b>UI Design</b></size>\n\nSample Studio\n\n\n" +
            "<size=30><b>Music</b></size>\n\n" +
            "Hana Mori\n\nKEN_ITO\n\nRei\n(Bright Tone Works)\n\nsorawave\n\nSPARK☆DRUM\n\n\n" +
            "<size=30><b>Sound Effects</b></size>\n\n" +
            "効果音ラボ\n\nPixabay\n\nMixkit\n\n\n" +
            "<size=30><b>Font</b></size>\n\n美咲明朝\n\n\n" +
            "<size=30><b>Background Artwork</b></size>\n\n" +
            "Generated with\nOpenAI Image Generation\n\nEdited by\n\nSample Studio\n\n\n" +
            "<size=30><b>Powered by</b></size>\n\nUnity\n\n\n" +
            "<size=30><b>Special Thanks</b></size>\n\nOpenAI";

        /// <summary>
        /// Length of each fade the dialogue UI runs between phases; all timings below are counted
        /// in unscaled seconds because the time scale is zero while the ending plays.
        /// </summary>
        [SerializeField, Min(0f)]
        private float fadeDuration = 0.5f;

        /// <summary>
        /// Time spent at full fade after the helicopter cue starts, before fading back in.
        /// </summary>
        [SerializeField, Min(0f)]
        private float helicopterLeadIn = 1.25f;

        [SerializeField, Min(0f)]
        private float endingImageHoldDuration = 2.5f;

        /// <summary>
        /// Used when no BGM player is set or its clip is 1 second or shorter; the Min(1) attribute
        /// keeps the inspector value positive, which ScrollCredits relies on since it divides by
        /// the duration.
        /// </summary>
        [SerializeField, Min(1f)]
        private float fallbackCreditDuration = 75f;

        [SerializeField, Min(0f)]
        private float thankYouDuration = 3f;

        /// <summary>
        /// Optional: every use is null-conditional or null-checked, so the ending runs without
        /// music if Initialize was never called.
        /// </summary>
        private BgmPlayer bgm;
        private DialogueManager dialogueManager;
        private DialogueDatabase dialogueDatabase;
        private DialogueUI dialogueUi;
        private DialogueSequenceData endingSequence;
        private EndingAudioCatalog audioCatalog;
        /// <summary>
        /// Dedicated source so CleanupEnding can stop the helicopter cue through it.
        /// </summary>
        private AudioSource helicopterSource;

        /// <summary>
        /// Overlay objects built lazily by EnsureEndingUi under the dialogue UI and kept, hidden,
        /// between plays.
        /// </summary>
        private GameObject endingBackdrop;
        private Image endingBackdropImage;
        private GameObject gameClearRoot;
        private GameObject creditsRoot;
        private RectTransform creditsViewport;
        private RectTransform creditsContent;
        private TextMeshProUGUI creditsText;
        private GameObject thankYouRoot;

        /// <summary>
        /// Handle of the one timed coroutine currently running; each coroutine clears it before
        /// chaining, so StartSequence and CleanupEnding do not try to stop a routine that has
        /// already finished its wait.
        /// </summary>
        private Coroutine sequenceRoutine;
        /// <summary>
        /// Player, input flag, time scale and dialogue UI active state are captured by BeginEnding
        /// and put back by CleanupEnding.
        /// </summary>
        private PlayerController controlledPlayer;
        private bool previousPlayerInputEnabled;
        private float previousTimeScale = 1f;
        private bool dialogueUiWasActive;
        private bool debugPlayback;
        /// <summary>
        /// Each warning flag limits its log to one message; the duplicate flag is cleared on every
        /// successful start, the setup flag never is.
        /// </summary>
        private bool duplicateStartWarningReported;
        private bool missingSetupWarningReported;
        /// <summary>
        /// Drives IsEndingPlaying and lets BeginRescueAtBlack and HandleDialogueFinished ignore
        /// callbacks that arrive in the wrong phase or after cleanup.
        /// </summary>
        private EndingPhase phase = EndingPhase.Idle;

        public bool IsEndingPlaying => phase != EndingPhase.Idle;

        private void Awake()
        {
            helicopterSource = AudioManager.Instance.CreateSource(gameObject, GameAudioBus.Se, 0f);
            audioCatalog = EndingAudioCatalog.LoadDefault();
        }

        public void Initialize(BgmPlayer bgmPlayer)
        {
            bgm = bgmPlayer;
        }

        /// <summary>
        /// Returns false and changes nothing if an ending is already running or setup is
        /// incomplete; on success the ending runs until CompleteEndingPlayback or OnDisable calls
        /// CleanupEnding.
        /// </summary>
        public bool BeginEnding(bool debug)
        {
            if (IsEndingPlaying)
            {
                if (!duplicateStartWarningReported)
                {
                    duplicateStartWarningReported = true;
                    Debug.LogWarning("Ending is already playing. The duplicate request was ignored.", this);
                }
                return false;
            }

            if (!ResolveDependencies())
            {
                return false;
            }
            // Cleared only after a successful dependency check, so the next real duplicate request
            // logs again.
            duplicateStartWarningReported = false;

            debugPlayback = debug;
            // Saved before freezing so CleanupEnding restores whatever scale was active, e.g. a
            // game running at 0.5 returns to 0.5 rather than 1.
            previousTimeScale = Time.timeScale;
            Time.timeScale = 0f;

            controlledPlayer = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (controlledPlayer != null)
            {
                previousPlayerInputEnabled = controlledPlayer.InputEnabled;
                controlledPlayer.SetInputEnabled(false);
            }

            // The dialogue UI hosts every ending overlay and runs the fades, so it must be active;
            // its prior state is restored at cleanup.
            dialogueUiWasActive = dialogueUi.gameObject.activeSelf;
            dialogueUi.gameObject.SetActive(true);
            EnsureEndingUi();
            endingBackdrop.SetActive(true);
            // The backdrop goes behind the dialogue UI's other children, while each phase overlay
            // is later moved to the front.
            endingBackdrop.transform.SetAsFirstSibling();
            gameClearRoot.SetActive(false);
            creditsRoot.SetActive(false);
            thankYouRoot.SetActive(false);

            dialogueUi.ShowBackground(false);
            dialogueUi.ShowDialogue(false);
            dialogueUi.ShowTutorial(false);
            dialogueUi.ShowSkipButton(false);
            dialogueUi.ShowNextIcon(false);
            // Subscribed for the whole ending and removed in CleanupEnding; HandleDialogueFinished
            // ignores the event outside the dialogue phase.
            dialogueManager.OnDialogueFinished += HandleDialogueFinished;

            // Debug playback skips the music stop, rescue fade, helicopter cue and clear screen.
            if (debugPlayback)
            {
                StartDialoguePhase();
                return true;
            }

            bgm?.Stop();
            phase = EndingPhase.RescueFade;
            // The phase is set before the fade so BeginRescueAtBlack can tell whether the ending
            // is still at this step when the fade calls back.
            dialogueUi.FadeTo(1f, fadeDuration, BeginRescueAtBlack);
            return true;
        }

        [ContextMenu("Debug/Play Ending")]
        private void DebugPlayEnding()
        {
            BeginEnding(true);
        }

        /// <summary>
        /// Restores time scale, player input and UI state if the component is disabled mid-ending.
        /// </summary>
        private void OnDisable()
        {
            if (IsEndingPlaying)
            {
                CleanupEnding();
            }
        }

        /// <summary>
        /// Refreshes every reference on each start, inactive objects included; a missing database
        /// leaves endingSequence null, which fails the check below.
        /// </summary>
        private bool ResolveDependencies()
        {
            dialogueManager = FindAnyObjectByType<DialogueManager>(FindObjectsInactive.Include);
            dialogueDatabase = FindAnyObjectByType<DialogueDatabase>(FindObjectsInactive.Include);
            dialogueUi = FindAnyObjectByType<DialogueUI>(FindObjectsInactive.Include);
            endingSequence = dialogueDatabase != null ? dialogueDatabase.GetSequence(EndingScenarioId) : null;

            if (dialogueManager != null &&
                dialogueUi != null &&
                endingSequence != null &&
                endingSequence.LineCount >= DialogueLineCount)
            {
                return true;
            }

            if (!missingSetupWarningReported)
            {
                missingSetupWarningReported = true;
                Debug.LogWarning("Ending could not start because its UI, DialogueManager, or nine-line Ending asset is missing.", this);
            }
            return false;
        }

        private void BeginRescueAtBlack()
        {
            // Ignores the fade callback if the ending was cleaned up or moved on while the fade
            // ran.
            if (phase != EndingPhase.RescueFade)
            {
                return;
            }

            AudioCueData helicopterCue = audioCatalog != null ? audioCatalog.HelicopterCue : null;
            if (helicopterCue != null && helicopterCue.Clip != null)
            {
                AudioManager.Instance.PlayOneShot(helicopterSource, helicopterCue);
            }

            StartSequence(WaitForHelicopterLeadIn());
        }

        private IEnumerator WaitForHelicopterLeadIn()
        {
            yield return WaitUnscaled(helicopterLeadIn);
            // Cleared before the fade, whose callback BeginEndingImageHold starts the next
            // sequence.
            sequenceRoutine = null;
            dialogueUi.FadeTo(0f, fadeDuration, BeginEndingImageHold);
        }

        private void BeginEndingImageHold()
        {
            phase = EndingPhase.ImageHold;
            gameClearRoot.SetActive(true);
            gameClearRoot.transform.SetAsLastSibling();
            StartSequence(WaitForEndingImageHold());
        }

        private IEnumerator WaitForEndingImageHold()
        {
            yield return WaitUnscaled(endingImageHoldDuration);
            sequenceRoutine = null;
            gameClearRoot.SetActive(false);
            StartDialoguePhase();
        }

        private void StartDialoguePhase()
        {
            phase = EndingPhase.Dialogue;
            dialogueUi.ShowDialogue(true);
            dialogueUi.ShowSkipButton(false);
            dialogueManager.StartDialogue(endingSequence, 0, DialogueLineCount, false);
        }

        private void HandleDialogueFinished()
        {
            // The event is not specific to the ending, so only the ending's dialogue phase reacts
            // to it.
            if (phase != EndingPhase.Dialogue)
            {
                return;
            }

            dialogueUi.ShowSkipButton(false);
            dialogueUi.ShowDialogue(false);
            dialogueUi.FadeTo(1f, fadeDuration, PrepareCredits);
        }

        private void PrepareCredits()
        {
            phase = EndingPhase.Credits;
            creditsRoot.SetActive(true);
            creditsRoot.transform.SetAsLastSibling();
            // Layout is measured while the root is active and before the fade-in, so ScrollCredits
            // reads the final content height.
            PrepareCreditLayout();
            dialogueUi.FadeTo(0f, fadeDuration, StartCreditScroll);
        }

        private void StartCreditScroll()
        {
            bgm?.PlayEndingOnce();
            // Uses the length of the clip PlayEndingOnce has just started so the scroll ends with
            // the music; e.g. a 120-second track gives a 120-second scroll, while no player or a
            // clip of 1 second or less gives fallbackCreditDuration.
            float duration = bgm != null && bgm.CurrentClipLength > 1f
                ? bgm.CurrentClipLength
                : fallbackCreditDuration;
            StartSequence(ScrollCredits(duration));
        }

        private IEnumerator ScrollCredits(float duration)
        {
            // Forces layout so the rects below report current sizes.
            Canvas.ForceUpdateCanvases();
            float viewportHeight = Mathf.Max(1f, creditsViewport.rect.height);
            float contentHeight = Mathf.Max(1f, creditsContent.rect.height);
            // Content is centre-anchored, so these positions put its top edge on the viewport's
            // bottom edge at the start and its bottom edge on the viewport's top edge at the end;
            // e.g. a 1080-high viewport and 1800-high content give startY -1440 and endY 1440,
            // with the text centred at 0 halfway through.
            float startY = -viewportHeight * 0.5f - contentHeight * 0.5f;
            float endY = viewportHeight * 0.5f + contentHeight * 0.5f;
            creditsContent.anchoredPosition = new Vector2(0f, startY);

            float elapsed = 0f;
            while (elapsed < duration)
            {
                // Unscaled time because the time scale is zero throughout the ending.
                elapsed += Time.unscaledDeltaTime;
                float progress = Mathf.Clamp01(elapsed / duration);
                creditsContent.anchoredPosition = new Vector2(0f, Mathf.Lerp(startY, endY, progress));
                yield return null;
            }

            creditsContent.anchoredPosition = new Vector2(0f, endY);
            sequenceRoutine = null;
            // Stops the ending track whether or not it has finished playing.
            bgm?.Stop();
            creditsRoot.SetActive(false);
            BeginThankYou();
        }

        private void BeginThankYou()
        {
            phase = EndingPhase.ThankYou;
            thankYouRoot.SetActive(true);
            thankYouRoot.transform.SetAsLastSibling();
            StartSequence(WaitForThankYou());
        }

        private IEnumerator WaitForThankYou()
        {
            yield return WaitUnscaled(thankYouDuration);
            sequenceRoutine = null;
            // Finishing still counts as playing, so BeginEnding keeps rejecting requests during
            // the final fade.
            phase = EndingPhase.Finishing;
            dialogueUi.FadeTo(1f, fadeDuration, CompleteEndingPlayback);
        }

        private void CompleteEndingPlayback()
        {
            // Read before CleanupEnding, which resets debugPlayback.
            bool canTransitionToTitle = !debugPlayback;
            CleanupEnding();
            if (canTransitionToTitle)
            {
                // Runs after cleanup, so the time scale and player input are already restored when
                // the game moves on.
                GameManager.Instance?.CompleteEndingFromEndingManager();
            }
        }

        /// <summary>
        /// Undoes BeginEnding from whatever phase the ending reached; overlay objects are hidden,
        /// not destroyed, so the next start reuses them.
        /// </summary>
        private void CleanupEnding()
        {
            if (sequenceRoutine != null)
            {
                StopCoroutine(sequenceRoutine);
                sequenceRoutine = null;
            }

            if (dialogueManager != null)
            {
                dialogueManager.OnDialogueFinished -= HandleDialogueFinished;
            }
            if (helicopterSource != null)
            {
                AudioManager.Instance.StopSE(helicopterSource, true);
            }
            bgm?.Stop();

            endingBackdrop?.SetActive(false);
            gameClearRoot?.SetActive(false);
            creditsRoot?.SetActive(false);
            thankYouRoot?.SetActive(false);

            if (dialogueUi != null)
            {
                dialogueUi.ShowDialogue(false);
                dialogueUi.ShowBackground(false);
                dialogueUi.ShowSkipButton(false);
                dialogueUi.ShowNextIcon(false);
                dialogueUi.CancelFade();
                dialogueUi.gameObject.SetActive(dialogueUiWasActive);
            }

            if (controlledPlayer != null)
            {
                controlledPlayer.SetInputEnabled(previousPlayerInputEnabled);
            }

            controlledPlayer = null;
            // Restores the saved scale in debug playback too, since that path also froze time.
            Time.timeScale = previousTimeScale;
            debugPlayback = false;
            phase = EndingPhase.Idle;
        }

        private void EnsureEndingUi()
        {
            // Each overlay is created once and reused; the checks are independent, so only a
            // missing piece is rebuilt.
            if (endingBackdrop == null)
            {
                endingBackdropImage = CreateFullScreenImage(
                    "Ending Background",
                    dialogueUi.transform,
                    Color.white);
                endingBackdrop = endingBackdropImage.gameObject;
                // The white tint leaves the sprite's colours unchanged; without a sprite the image
                // is tinted black instead.
                endingBackdropImage.sprite = LoadFirstSprite(EndingBackgroundResourcePath);
                if (endingBackdropImage.sprite == null)
                {
                    endingBackdropImage.color = Color.black;
                    Debug.LogWarning($"Ending background is missing: Resources/{EndingBackgroundResourcePath}", this);
                }
            }

            if (gameClearRoot == null)
            {
                // The last argument is the alpha of the black panel behind the text.
                gameClearRoot = CreateCenteredTextRoot(
                    "Game Clear Root",
                    "ゲームクリア",
                    52f,
                    new Color(1f, 0.96f, 0.82f),
                    0.28f);
            }

            if (creditsRoot == null)
            {
                CreateCreditsUi();
            }

            if (thankYouRoot == null)
            {
                thankYouRoot = CreateCenteredTextRoot(
                    "Thank You Root",
                    "Thank you for playing!",
                    48f,
                    Color.white,
                    0.42f);
            }
        }

        /// <summary>
        /// Builds root (dimmed full-screen panel), then viewport (RectMask2D clipping to the
        /// screen), then content (the centre-anchored text block that ScrollCredits moves).
        /// </summary>
        private void CreateCreditsUi()
        {
            creditsRoot = new GameObject("Ending Credits Root");
            creditsRoot.transform.SetParent(dialogueUi.transform, false);
            HitboxLayerUtility.ApplyLayer(creditsRoot, "UI");
            StretchFullScreen(creditsRoot.AddComponent<RectTransform>());

            Image backdrop = creditsRoot.AddComponent<Image>();
            backdrop.color = new Color(0f, 0f, 0f, 0.58f);

            GameObject viewportObject = new GameObject("Credits Viewport");
            viewportObject.transform.SetParent(creditsRoot.transform, false);
            HitboxLayerUtility.ApplyLayer(viewportObject, "UI");
            creditsViewport = viewportObject.AddComponent<RectTransform>();
            StretchFullScreen(creditsViewport);
            viewportObject.AddComponent<RectMask2D>();

            GameObject contentObject = new GameObject("Credits Content");
            contentObject.transform.SetParent(viewportObject.transform, false);
            HitboxLayerUtility.ApplyLayer(contentObject, "UI");
            creditsContent = contentObject.AddComponent<RectTransform>();
            creditsContent.anchorMin = new Vector2(0.5f, 0.5f);
            creditsContent.anchorMax = new Vector2(0.5f, 0.5f);
            creditsContent.pivot = new Vector2(0.5f, 0.5f);

            creditsText = contentObject.AddComponent<TextMeshProUGUI>();
            ConfigureEndingText(creditsText, 25f, Color.white);
            creditsText.text = CreditText;
            creditsText.richText = true;
            creditsText.alignment = TextAlignmentOptions.Center;
            creditsText.lineSpacing = 8f;
            creditsText.textWrappingMode = TextWrappingModes.Normal;
        }

        private void PrepareCreditLayout()
        {
            creditsText.text = CreditText;
            // A tall temporary box lets the text lay out at the fixed 1080 width without a height
            // limit, so preferredHeight covers all of it.
            creditsContent.sizeDelta = new Vector2(1080f, 10000f);
            creditsText.ForceMeshUpdate();
            // Adds 160 units of padding with an 1800 minimum; e.g. a preferred height of 2400
            // gives 2560, while 1200 gives 1800.
            float height = Mathf.Max(1800f, creditsText.preferredHeight + 160f);
            creditsContent.sizeDelta = new Vector2(1080f, height);
            creditsText.ForceMeshUpdate();
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>
        /// Builds a full-screen black panel at backdropAlpha with the message centred in the middle
        /// 76% of the width and 60% of the height.
        /// </summary>
        private GameObject CreateCenteredTextRoot(
            string name,
            string message,
            float fontSize,
            Color textColor,
            float backdropAlpha)
        {
            GameObject root = new GameObject(name);
            root.transform.SetParent(dialogueUi.transform, false);
            HitboxLayerUtility.ApplyLayer(root, "UI");
            StretchFullScreen(root.AddComponent<RectTransform>());

            Image backdrop = root.AddComponent<Image>();
            backdrop.color = new Color(0f, 0f, 0f, backdropAlpha);

            GameObject textObject = new GameObject(name + " Text");
            textObject.transform.SetParent(root.transform, false);
            HitboxLayerUtility.ApplyLayer(textObject, "UI");
            RectTransform rect = textObject.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.12f, 0.2f);
            rect.anchorMax = new Vector2(0.88f, 0.8f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            TextMeshProUGUI text = textObject.AddComponent<TextMeshProUGUI>();
            ConfigureEndingText(text, fontSize, textColor);
            text.text = message;
            text.alignment = TextAlignmentOptions.Center;
            return root;
        }

        private static void ConfigureEndingText(TextMeshProUGUI text, float fontSize, Color color)
        {
            GameUiFontConfig fontConfig = GameUiFontConfig.Load();
            // Falls back to TextMeshPro's default font asset when no config or Japanese font is
            // available.
            text.font = fontConfig?.japaneseTmpFont ?? TMP_Settings.defaultFontAsset;
            text.fontSize = fontSize;
            text.color = color;
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.Normal;
            // The text never intercepts pointer input.
            text.raycastTarget = false;
        }

        /// <summary>
        /// Only one timed routine runs at a time; starting another stops the current one first.
        /// </summary>
        private void StartSequence(IEnumerator routine)
        {
            if (sequenceRoutine != null)
            {
                StopCoroutine(sequenceRoutine);
            }
            sequenceRoutine = StartCoroutine(routine);
        }

        /// <summary>
        /// Counts unscaled time because the ending sets the time scale to zero, which would stall
        /// scaled waits.
        /// </summary>
        private static IEnumerator WaitUnscaled(float duration)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        private static Sprite LoadFirstSprite(string resourcePath)
        {
            // LoadAll returns every sprite at the path, such as each slice of a sliced texture;
            // only the first is used, and null is returned when there are none.
            Sprite[] sprites = Resources.LoadAll<Sprite>(resourcePath);
            return sprites != null && sprites.Length > 0 ? sprites[0] : null;
        }

        private static Image CreateFullScreenImage(string name, Transform parent, Color color)
        {
            GameObject root = new GameObject(name);
            root.transform.SetParent(parent, false);
            HitboxLayerUtility.ApplyLayer(root, "UI");
            StretchFullScreen(root.AddComponent<RectTransform>());
            Image image = root.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            image.preserveAspect = false;
            return image;
        }

        private static void StretchFullScreen(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Values follow playback order; Idle is the only state in which BeginEnding accepts a
        /// request.
        /// </summary>
        private enum EndingPhase
        {
            Idle,
            RescueFade,
            ImageHold,
            Dialogue,
            Credits,
            ThankYou,
            Finishing
        }
    }
}
