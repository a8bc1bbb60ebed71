/*
 * Drives the first-day tutorial and related screens. TutorialManager listens to the player's move,
 * aim and shot events and advances through Move, Aim and Shoot as each TutorialData threshold is
 * met. It shows each step on the DialogueUI tutorial panel and raises OnTutorialFinished after the
 * last one. The same panel also shows one-off information that a confirm press closes.
 * TutorialWeaponPickup fires OnAcquired when the player walks close to it, and Typewriter reveals
 * dialogue text over time. DemoEndingController builds an ending screen that fades in, waits for
 * confirmation, fades out and then calls back.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace ZombieDefense
{
    /// <summary>
    /// Thresholds for the three steps. Distance and aim time add up from player events, and a shot
    /// count below 1 is treated as 1.
    /// </summary>
    [Serializable]
    public sealed class TutorialData
    {
        public float RequiredMoveDistance = 1.5f;
        public float RequiredAimDuration = 0.75f;
        public int RequiredShotCount = 5;

        /// <summary>
        /// Returns the field defaults: 1.5 move distance, 0.75 aim duration and 5 shots.
        /// </summary>
        public static TutorialData CreateDayOne()
        {
            return new TutorialData();
        }
    }

    [DisallowMultipleComponent]
    public sealed class TutorialManager : MonoBehaviour
    {
        public event Action OnTutorialFinished;

        [SerializeField] private DialogueUI dialogueUi;
        [SerializeField] private PlayerController playerController;

        private TutorialData currentData;
        private float movedDistance;
        private float aimedDuration;
        private int shotCount;
        /// <summary>
        /// Frame in which information opened. Update ignores a confirm press in that frame, so the
        /// key press that led to opening it cannot also close it.
        /// </summary>
        private int informationOpenedFrame = -1;
        /// <summary>
        /// Each warning flag makes its warning log only once. The duplicate-start flag is cleared
        /// when a tutorial starts; the two missing-object flags are never cleared.
        /// </summary>
        private bool duplicateStartWarningReported;
        private bool missingUiWarningReported;
        private bool missingPlayerWarningReported;
        /// <summary>
        /// Callback for the open information panel. It is cleared before it runs, so it fires at
        /// most once.
        /// </summary>
        private Action informationClosed;

        public bool IsTutorialRunning { get; private set; }

        public bool IsInformationVisible { get; private set; }

        public TutorialStep CurrentStep { get; private set; } = TutorialStep.Move;

        private void Update()
        {
            // A confirm press is the only way the callback runs. Closing through StopTutorial,
            // OnDisable or a new ShowInformation drops it.
            if (IsInformationVisible && Time.frameCount != informationOpenedFrame && WasConfirmPressedThisFrame())
                CloseInformation(true);
        }

        /// <summary>
        /// Moves the three event subscriptions from the old player to the new one; passing null
        /// only unsubscribes.
        /// </summary>
        public void SetPlayer(PlayerController player)
        {
            if (playerController == player)
                return;

            UnsubscribePlayer();
            playerController = player;
            SubscribePlayer();
        }

        /// <summary>
        /// A second start while running is ignored with a one-time warning. Null data, or a
        /// DialogueUI or PlayerController that can't be found, returns without starting and without
        /// raising OnTutorialFinished.
        /// </summary>
        public void StartTutorial(TutorialData data)
        {
            if (IsTutorialRunning)
            {
                if (!duplicateStartWarningReported)
                {
                    duplicateStartWarningReported = true;
                    Debug.LogWarning("Tutorial is already running. The duplicate start request was ignored.", this);
                }

                return;
            }

            // ResolvePlayer also subscribes to the player's events, so a player found here by
            // search starts feeding the Notify methods.
            if (data == null || !ResolveDialogueUi() || !ResolvePlayer())
                return;

            currentData = data;
            movedDistance = 0f;
            aimedDuration = 0f;
            shotCount = 0;
            CurrentStep = TutorialStep.Move;
            IsTutorialRunning = true;
            // Re-arms the duplicate-start warning for this run.
            duplicateStartWarningReported = false;

            // Hides the normal dialogue so that only the tutorial panel is visible.
            dialogueUi.ShowDialogue(false);
            dialogueUi.ShowTutorial(true);
            ShowCurrentStep();
        }

        /// <summary>
        /// Negative distances count as zero, and movement only counts during the Move step.
        /// Example: with 1.5 required, moves of 0.6, 0.6 and 0.4 reach 1.6 on the third call and
        /// complete the step.
        /// </summary>
        public void NotifyMoved(float distance)
        {
            if (!IsTutorialRunning || CurrentStep != TutorialStep.Move)
                return;

            movedDistance += Mathf.Max(0f, distance);
            if (movedDistance >= currentData.RequiredMoveDistance)
                CompleteCurrentStep();
        }

        /// <summary>
        /// Works like NotifyMoved, but for aim time. With 0.75 required, three calls of 0.3 reach
        /// 0.6 after two calls and 0.9 after three, so the third one completes the step.
        /// </summary>
        public void NotifyAimed(float duration)
        {
            if (!IsTutorialRunning || CurrentStep != TutorialStep.Aim)
                return;

            aimedDuration += Mathf.Max(0f, duration);
            if (aimedDuration >= currentData.RequiredAimDuration)
                CompleteCurrentStep();
        }

        /// <summary>
        /// Each shot below the target refreshes the counter text. With 5 required, shots 1 to 4
        /// show 1/5 to 4/5, and the fifth finishes the tutorial because Shoot is the last step.
        /// </summary>
        public void NotifyShot()
        {
            if (!IsTutorialRunning || CurrentStep != TutorialStep.Shoot)
                return;

            shotCount++;
            if (shotCount >= Mathf.Max(1, currentData.RequiredShotCount))
                CompleteCurrentStep();
            else
                ShowCurrentStep();
        }

        /// <summary>
        /// Public, so callers can also force a step to advance. Shoot falls to the default branch
        /// and finishes the tutorial instead of advancing. Counters reset only in StartTutorial,
        /// and each one grows only during its own step.
        /// </summary>
        public void CompleteCurrentStep()
        {
            if (!IsTutorialRunning)
                return;

            switch (CurrentStep)
            {
                case TutorialStep.Move:
                    CurrentStep = TutorialStep.Aim;
                    break;
                case TutorialStep.Aim:
                    CurrentStep = TutorialStep.Shoot;
                    break;
                default:
                    FinishTutorial();
                    return;
            }

            ShowCurrentStep();
        }

        /// <summary>
        /// Without a DialogueUI the callback runs at once, so callers waiting on it still carry on.
        /// A panel that is already open closes without its callback, so only the newest callback
        /// can fire. The text replaces whatever the shared tutorial panel was showing, including
        /// the current step.
        /// </summary>
        public void ShowInformation(string title, string message, Action onClosed)
        {
            if (!ResolveDialogueUi())
            {
                onClosed?.Invoke();
                return;
            }

            CloseInformation(false);
            informationClosed = onClosed;
            informationOpenedFrame = Time.frameCount;
            IsInformationVisible = true;
            dialogueUi.ShowDialogue(false);
            dialogueUi.SetTutorial(title, message);
            dialogueUi.ShowTutorial(true);
        }

        /// <summary>
        /// Closes any information panel without its callback and does not raise OnTutorialFinished.
        /// </summary>
        public void StopTutorial()
        {
            if (IsTutorialRunning)
            {
                IsTutorialRunning = false;
                currentData = null;
                dialogueUi?.ShowTutorial(false);
            }

            CloseInformation(false);
        }

        private void OnEnable()
        {
            SubscribePlayer();
        }

        /// <summary>
        /// Disabling ends both the tutorial and any information panel, then drops the player
        /// subscriptions; OnEnable subscribes again.
        /// </summary>
        private void OnDisable()
        {
            StopTutorial();
            UnsubscribePlayer();
        }

        private void ShowCurrentStep()
        {
            switch (CurrentStep)
            {
                case TutorialStep.Move:
                    dialogueUi.SetTutorial("移動", "A/Dキーで左右へ移動");
                    break;
                case TutorialStep.Aim:
                    dialogueUi.SetTutorial("照準", "マウスで照準を移動");
                    break;
                case TutorialStep.Shoot:
                    // Uses the same clamp as NotifyShot, so the text and the completion check
                    // always agree on the target.
                    int required = Mathf.Max(1, currentData.RequiredShotCount);
                    dialogueUi.SetTutorial("攻撃", $"左クリックで{required}発撃つ（{shotCount}/{required}）");
                    break;
            }
        }

        /// <summary>
        /// State is cleared before the event is raised, so a handler can start a new tutorial
        /// straight away.
        /// </summary>
        private void FinishTutorial()
        {
            IsTutorialRunning = false;
            currentData = null;
            dialogueUi.ShowTutorial(false);
            OnTutorialFinished?.Invoke();
        }

        /// <summary>
        /// The callback is taken and cleared before it runs. A handler that opens new information
        /// therefore keeps its own new callback instead of having it wiped.
        /// </summary>
        private void CloseInformation(bool notify)
        {
            if (!IsInformationVisible)
                return;

            IsInformationVisible = false;
            dialogueUi?.ShowTutorial(false);
            Action onClosed = informationClosed;
            informationClosed = null;
            if (notify)
                onClosed?.Invoke();
        }

        /// <summary>
        /// Enter, keypad Enter or the gamepad south button count as confirm; either device may be
        /// absent.
        /// </summary>
        private static bool WasConfirmPressedThisFrame()
        {
            if (Keyboard.current != null
                && (Keyboard.current.enterKey.wasPressedThisFrame
                    || Keyboard.current.numpadEnterKey.wasPressedThisFrame))
            {
                return true;
            }

            return Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame;
        }

        /// <summary>
        /// Searches only when nothing is assigned, and includes inactive objects so a hidden
        /// DialogueUI is still found.
        /// </summary>
        private bool ResolveDialogueUi()
        {
            if (dialogueUi == null)
                dialogueUi = FindAnyObjectByType<DialogueUI>(FindObjectsInactive.Include);

            if (dialogueUi != null)
                return true;

            if (!missingUiWarningReported)
            {
                missingUiWarningReported = true;
                Debug.LogWarning("Tutorial cannot start because DialogueUI was not found.", this);
            }

            return false;
        }

        private bool ResolvePlayer()
        {
            // Unlike the DialogueUI lookup, this search skips inactive players.
            if (playerController == null)
                playerController = FindAnyObjectByType<PlayerController>();

            if (playerController != null)
            {
                SubscribePlayer();
                return true;
            }

            if (!missingPlayerWarningReported)
            {
                missingPlayerWarningReported = true;
                Debug.LogWarning("Tutorial cannot start because PlayerController was not found.", this);
            }

            return false;
        }

        /// <summary>
        /// Removing before adding keeps exactly one subscription per handler, however often this
        /// runs from OnEnable, SetPlayer and ResolvePlayer.
        /// </summary>
        private void SubscribePlayer()
        {
            if (playerController == null)
                return;

            playerController.OnMoved -= NotifyMoved;
            playerController.OnAimed -= NotifyAimed;
            playerController.OnShot -= NotifyShot;
            playerController.OnMoved += NotifyMoved;
            playerController.OnAimed += NotifyAimed;
            playerController.OnShot += NotifyShot;
        }

        private void UnsubscribePlayer()
        {
            if (playerController == null)
                return;

            playerController.OnMoved -= NotifyMoved;
            playerController.OnAimed -= NotifyAimed;
            playerController.OnShot -= NotifyShot;
        }
    }

    /// <summary>
    /// A pickup the player collects by coming within 0.55 units, measured in x and y only. It
    /// raises OnAcquired once and then destroys itself.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TutorialWeaponPickup : MonoBehaviour
    {
        private const float PickupDistance = 0.55f;
        private const float HorizontalOffset = 1.25f;
        private const float VerticalOffset = 0.25f;

        public event Action OnAcquired;

        private PlayerController player;
        private bool acquired;

        /// <summary>
        /// Returns null for a null player. Any existing pickup, even an inactive one, is reused: it
        /// gets the new player, a cleared flag and is activated, and it keeps its position and its
        /// OnAcquired handlers. Otherwise a new one is placed 1.25 right and 0.25 up from the
        /// player, under the player's parent.
        /// </summary>
        public static TutorialWeaponPickup Create(PlayerController targetPlayer)
        {
            if (targetPlayer == null)
                return null;

            TutorialWeaponPickup existing =
                FindAnyObjectByType<TutorialWeaponPickup>(FindObjectsInactive.Include);
            if (existing != null)
            {
                existing.player = targetPlayer;
                existing.acquired = false;
                existing.gameObject.SetActive(true);
                return existing;
            }

            var root = new GameObject("ST01_HandgunPickup");
            // World position is kept on reparenting, and the position is then set in world space,
            // so the offset is relative to the player whatever the parent's transform.
            root.transform.SetParent(targetPlayer.transform.parent, true);
            root.transform.position = targetPlayer.transform.position
                + new Vector3(HorizontalOffset, VerticalOffset, 0f);

            var renderer = root.AddComponent<SpriteRenderer>();
            var catalog = Resources.Load<WeaponVisualCatalog>("WeaponVisuals/DefaultWeaponVisualCatalog");
            WeaponVisualDefinition visual = null;
            // Uses the catalog's handgun sprite, untinted, only when the catalog loads and its
            // entry has a sprite. Otherwise it falls back to PlaceholderArt.SquareSprite with a
            // yellow tint.
            bool hasHandgunVisual = catalog != null
                && catalog.TryGet("handgun", out visual)
                && visual.sprite != null;
            if (hasHandgunVisual)
                renderer.sprite = visual.sprite;
            if (renderer.sprite == null)
                renderer.sprite = PlaceholderArt.SquareSprite;
            renderer.color = hasHandgunVisual ? Color.white : new Color(0.9f, 0.85f, 0.2f);
            RenderLayerUtility.Apply(renderer, "Weapon", RenderLayerUtility.WeaponOrder);

            var pickup = root.AddComponent<TutorialWeaponPickup>();
            pickup.player = targetPlayer;
            return pickup;
        }

        private void Update()
        {
            if (acquired || player == null)
                return;

            // Vector2.Distance ignores z, so depth differences between pickup and player don't
            // matter.
            if (Vector2.Distance(transform.position, player.transform.position) <= PickupDistance)
                Acquire();
        }

        /// <summary>
        /// The flag stops Update from triggering again. Handlers run before Destroy, which removes
        /// the object at the end of the frame.
        /// </summary>
        private void Acquire()
        {
            acquired = true;
            OnAcquired?.Invoke();
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Reveals text into DialogueUI at charactersPerSecond on unscaled time. It raises
    /// OnCharacterShown for each revealed character and OnTypingFinished at most once per Play.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class Typewriter : MonoBehaviour
    {
        public event Action OnTypingFinished;
        public event Action<char> OnCharacterShown;

        [SerializeField, Min(1f)] private float charactersPerSecond = 30f;

        /// <summary>
        /// Assigned through SetDialogueUi. While it is null, typing still runs and raises events
        /// but writes no text.
        /// </summary>
        private DialogueUI dialogueUi;
        private string fullText = string.Empty;
        private Coroutine typingCoroutine;

        public bool IsTyping { get; private set; }

        /// <summary>
        /// Restarts from an empty line. A Play that is cut off by this one never raises its
        /// OnTypingFinished. Null or empty text finishes inside this call.
        /// </summary>
        public void Play(string text)
        {
            StopActiveCoroutine();
            fullText = text ?? string.Empty;

            dialogueUi?.SetDialogue(string.Empty);
            IsTyping = true;

            if (fullText.Length == 0)
            {
                FinishTyping();
                return;
            }

            typingCoroutine = StartCoroutine(TypeText());
        }

        /// <summary>
        /// Shows the full text and finishes. Characters skipped this way raise no OnCharacterShown.
        /// </summary>
        public void CompleteImmediately()
        {
            if (!IsTyping)
                return;

            StopActiveCoroutine();
            dialogueUi?.SetDialogue(fullText);
            FinishTyping();
        }

        internal void SetDialogueUi(DialogueUI target)
        {
            dialogueUi = target;
        }

        /// <summary>
        /// Disabling stops typing without OnTypingFinished, and the text stays as far as it got.
        /// </summary>
        private void OnDisable()
        {
            StopActiveCoroutine();
            IsTyping = false;
        }

        /// <summary>
        /// Progress keeps fractional characters, so a long frame reveals several at once. Example:
        /// at 30 per second a 0.1 s frame adds 3.0, and characters 1 to 3 are set one by one in
        /// that frame, each with its own event. The rate is clamped to at least 1.
        /// </summary>
        private IEnumerator TypeText()
        {
            int displayedCharacters = 0;
            float characterProgress = 0f;

            while (displayedCharacters < fullText.Length)
            {
                characterProgress += Time.unscaledDeltaTime * Mathf.Max(1f, charactersPerSecond);
                int nextCharacters = Mathf.Min(Mathf.FloorToInt(characterProgress), fullText.Length);
                if (nextCharacters > displayedCharacters)
                {
                    while (displayedCharacters < nextCharacters)
                    {
                        displayedCharacters++;
                        dialogueUi?.SetDialogue(fullText.Substring(0, displayedCharacters));
                        OnCharacterShown?.Invoke(fullText[displayedCharacters - 1]);
                    }
                }

                yield return null;
            }

            FinishTyping();
        }

        private void StopActiveCoroutine()
        {
            if (typingCoroutine != null)
            {
                StopCoroutine(typingCoroutine);
                typingCoroutine = null;
            }
        }

        /// <summary>
        /// The IsTyping guard keeps the finish event from firing twice, for example after
        /// CompleteImmediately.
        /// </summary>
        private void FinishTyping()
        {
            if (!IsTyping)
                return;

            IsTyping = false;
            typingCoroutine = null;
            OnTypingFinished?.Invoke();
        }

    }

    /// <summary>
    /// Shows an end-of-demo screen whose UI is built on first use. A black background fades in,
    /// then the message and a return button appear. Enter, keypad Enter, Space or a button click
    /// fades the content out and calls the callback given to Begin.
    /// </summary>
    public sealed class DemoEndingController : MonoBehaviour
    {
        private const string EndingMessage =
            "体験版はここまでです。\n\n" +
            "最後までプレイしていただき、\n" +
            "ありがとうございました。\n\n" +
            "製品版では、\n" +
            "Day6～Day25までの戦い、\n" +
            "さらなる武器や強敵、\n" +
            "そして最後の脱出まで\n" +
            "お楽しみいただけます。\n\n" +
            "ぜひ製品版も\n" +
            "プレイしていただけると幸いです。";
        private const float FadeDuration = 0.5f;

        private Canvas canvas;
        private Image background;
        private CanvasGroup contentGroup;
        private Button returnButton;
        private Coroutine transitionRoutine;
        private Action returnToTitle;
        private bool acceptingInput;

        /// <summary>
        /// Returns false while a fade runs or while the screen waits for input, so only one ending
        /// runs at a time. Input stays disabled and everything stays transparent until ShowEnding
        /// finishes.
        /// </summary>
        public bool Begin(Action onReturnToTitle)
        {
            if (transitionRoutine != null || acceptingInput)
                return false;

            EnsureUi();
            returnToTitle = onReturnToTitle;
            acceptingInput = false;
            returnButton.interactable = false;
            contentGroup.alpha = 0f;
            SetBackgroundAlpha(0f);

            canvas.gameObject.SetActive(true);
            canvas.transform.SetAsLastSibling();
            transitionRoutine = StartCoroutine(ShowEnding());
            return true;
        }

        private void Update()
        {
            if (acceptingInput && WasConfirmPressedThisFrame())
                BeginReturnToTitle();
        }

        /// <summary>
        /// The content appears at full alpha in one step after the background fade. Selection is
        /// cleared before the button is set, so the button is freshly selected even if it was
        /// selected before.
        /// </summary>
        private IEnumerator ShowEnding()
        {
            yield return FadeBackground(0f, 1f, FadeDuration);
            contentGroup.alpha = 1f;
            returnButton.interactable = true;
            acceptingInput = true;
            // Cleared before input opens, so BeginReturnToTitle can start the fade-out.
            transitionRoutine = null;

            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(null);
                EventSystem.current.SetSelectedGameObject(returnButton.gameObject);
            }
        }

        /// <summary>
        /// Reached from both the button click and Update. The flags ignore any further call once
        /// the fade-out has begun.
        /// </summary>
        private void BeginReturnToTitle()
        {
            if (!acceptingInput || transitionRoutine != null)
                return;

            acceptingInput = false;
            returnButton.interactable = false;
            transitionRoutine = StartCoroutine(HideEnding());
        }

        /// <summary>
        /// Only the content fades; the background stays black until the canvas is hidden. The
        /// callback is cleared before it runs and runs before the canvas is deactivated.
        /// </summary>
        private IEnumerator HideEnding()
        {
            float elapsed = 0f;
            while (elapsed < FadeDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                contentGroup.alpha = 1f - Mathf.Clamp01(elapsed / FadeDuration);
                yield return null;
            }

            contentGroup.alpha = 0f;
            transitionRoutine = null;
            Action callback = returnToTitle;
            returnToTitle = null;
            callback?.Invoke();
            canvas.gameObject.SetActive(false);
        }

        private IEnumerator FadeBackground(float from, float to, float duration)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                SetBackgroundAlpha(Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration)));
                yield return null;
            }

            SetBackgroundAlpha(to);
        }

        /// <summary>
        /// Builds the hierarchy once and leaves it inactive; later calls reuse it.
        /// </summary>
        private void EnsureUi()
        {
            if (canvas != null)
                return;

            var canvasObject = new GameObject("DemoEndingCanvas");
            canvasObject.transform.SetParent(transform, false);
            canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = 200;
            var scaler = canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            canvasObject.AddComponent<GraphicRaycaster>();

            background = CreateFullScreenImage("Background", canvas.transform, Color.black);
            // As a raycast target, the background stops clicks from reaching UI behind it while
            // the screen is shown.
            background.raycastTarget = true;

            var contentObject = new GameObject("Content");
            contentObject.transform.SetParent(canvas.transform, false);
            var contentRect = contentObject.AddComponent<RectTransform>();
            contentRect.anchorMin = Vector2.zero;
            contentRect.anchorMax = Vector2.one;
            contentRect.offsetMin = Vector2.zero;
            contentRect.offsetMax = Vector2.zero;
            contentGroup = contentObject.AddComponent<CanvasGroup>();

            var messageText = CreateText(
                "Message",
                contentObject.transform,
                new Vector2(0.5f, 0.56f),
                new Vector2(1200f, 720f),
                30f);
            messageText.text = EndingMessage;

            returnButton = CreateButton(contentObject.transform);
            returnButton.onClick.AddListener(BeginReturnToTitle);
            canvasObject.SetActive(false);
        }

        private static Image CreateFullScreenImage(string objectName, Transform parent, Color color)
        {
            var gameObject = new GameObject(objectName);
            gameObject.transform.SetParent(parent, false);
            var rect = gameObject.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            var image = gameObject.AddComponent<Image>();
            image.color = color;
            return image;
        }

        private static TextMeshProUGUI CreateText(
            string objectName,
            Transform parent,
            Vector2 anchor,
            Vector2 size,
            float fontSize)
        {
            var gameObject = new GameObject(objectName);
            gameObject.transform.SetParent(parent, false);
            var rect = gameObject.AddComponent<RectTransform>();
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = size;

            var text = gameObject.AddComponent<TextMeshProUGUI>();
            // Uses the configured font when the config asset loads with one assigned, otherwise
            // TMP's default font asset.
            text.font = GameUiFontConfig.Load()?.japaneseTmpFont
                ?? TMP_Settings.defaultFontAsset;
            text.fontSize = fontSize;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.white;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.raycastTarget = false;
            return text;
        }

        private static Button CreateButton(Transform parent)
        {
            var buttonObject = new GameObject("ReturnToTitleButton");
            buttonObject.transform.SetParent(parent, false);
            var rect = buttonObject.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.12f);
            rect.anchorMax = new Vector2(0.5f, 0.12f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(340f, 64f);

            var image = buttonObject.AddComponent<Image>();
            image.color = new Color(0.16f, 0.17f, 0.19f, 1f);
            var button = buttonObject.AddComponent<Button>();
            button.targetGraphic = image;

            var label = CreateText(
                "Label",
                buttonObject.transform,
                new Vector2(0.5f, 0.5f),
                new Vector2(320f, 56f),
                26f);
            label.text = "タイトルへ戻る";
            return button;
        }

        /// <summary>
        /// Keeps the colour's RGB and clamps alpha to the 0 to 1 range.
        /// </summary>
        private void SetBackgroundAlpha(float alpha)
        {
            Color color = background.color;
            color.a = Mathf.Clamp01(alpha);
            background.color = color;
        }

        /// <summary>
        /// Unlike TutorialManager's check, Space counts here and gamepad buttons do not.
        /// </summary>
        private static bool WasConfirmPressedThisFrame()
        {
            return Keyboard.current != null
                && (Keyboard.current.enterKey.wasPressedThisFrame
                    || Keyboard.current.numpadEnterKey.wasPressedThisFrame
                    || Keyboard.current.spaceKey.wasPressedThisFrame);
        }
    }

    /// <summary>Guided tutorial steps, completed in order.</summary>
    public enum TutorialStep
    {
        Move,
        Aim,
        Shoot
    }
}
