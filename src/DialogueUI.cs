/*
 * Drives a screen-space overlay canvas that shows story dialogue, tutorial popups, a dimming
 * background, a blinking "next" marker, a skip button and a full-screen fade. Awake sets up the
 * canvas first, then builds any element left unassigned in the Inspector, wires the skip button
 * and hides everything with the fade alpha at zero. Callers then set text and toggle panels
 * through the public setters, each of which does nothing when its target is missing. FadeTo runs
 * one fade coroutine at a time on unscaled time and then calls a completion callback, and skip
 * clicks are passed on through OnSkipRequested.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZombieDefense
{
    /// <summary>
    /// A second copy on the same GameObject would reconfigure the same Canvas and build a second
    /// default layout, so only one is allowed.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DialogueUI : MonoBehaviour
    {
        /// <summary>
        /// Any reference left empty here is created from code by EnsureLayout during Awake, so none
        /// of these fields has to be assigned.
        /// </summary>
        [Header("Dialogue")]
        [SerializeField] private GameObject dialogueRoot;
        [SerializeField] private TextMeshProUGUI speakerText;
        [SerializeField] private TextMeshProUGUI dialogueText;
        [SerializeField] private TextMeshProUGUI nextIcon;
        [SerializeField] private Button skipButton;

        [Header("Tutorial")]
        [SerializeField] private GameObject tutorialRoot;
        [SerializeField] private TextMeshProUGUI tutorialTitle;
        [SerializeField] private TextMeshProUGUI tutorialBody;

        [Header("Panels")]
        [SerializeField] private Image backgroundPanel;
        [SerializeField] private Image fadePanel;

        /// <summary>
        /// Found or added on the next icon by EnsureLayout, even when the icon was assigned in the
        /// Inspector, so that Update always has an alpha to blink.
        /// </summary>
        private CanvasGroup nextIconCanvasGroup;
        /// <summary>
        /// Holds the running fade so that FadeTo or CancelFade can stop it. FadeRoutine clears it
        /// when it finishes.
        /// </summary>
        private Coroutine fadeCoroutine;

        /// <summary>
        /// Raised only by the skip button's click, through RequestSkip.
        /// </summary>
        public event Action OnSkipRequested;

        /// <summary>
        /// Parents the new object with worldPositionStays false, so it takes the parent's local
        /// space. The canvas and default layout are built by this component's Awake, not here.
        /// </summary>
        public static DialogueUI CreateRuntime(Transform parent)
        {
            var go = new GameObject("ScenarioCanvas");
            go.transform.SetParent(parent, false);
            HitboxLayerUtility.ApplyLayer(go, "UI");
            return go.AddComponent<DialogueUI>();
        }

        private void Awake()
        {
            // The canvas is configured before the layout is built, and the listener is attached
            // only after EnsureLayout, so a skip button built from code is wired as well.
            ConfigureCanvas();
            EnsureLayout();

            if (skipButton != null)
            {
                skipButton.onClick.AddListener(RequestSkip);
            }

            // Everything starts hidden. SetFadeImmediate(0) also deactivates the fade panel.
            ShowDialogue(false);
            ShowTutorial(false);
            ShowBackground(false);
            ShowNextIcon(false);
            ShowSkipButton(false);
            SetFadeImmediate(0f);
        }

        private void Update()
        {
            if (nextIconCanvasGroup == null || nextIcon == null || !nextIcon.gameObject.activeInHierarchy)
            {
                return;
            }

            // Blinks every half second on unscaled time, so it keeps blinking while the game is
            // paused. At 1.3 s, 1.3/0.5 = 2.6 floors to 2, which is even, so alpha is 1. At 1.7 s,
            // 3.4 floors to 3, which is odd, so alpha is 0.25.
            nextIconCanvasGroup.alpha = Mathf.FloorToInt(Time.unscaledTime / 0.5f) % 2 == 0 ? 1f : 0.25f;
        }

        private void OnDestroy()
        {
            if (skipButton != null)
            {
                // Mirrors the AddListener call in Awake.
                skipButton.onClick.RemoveListener(RequestSkip);
            }
        }

        public void SetSpeaker(string name)
        {
            if (speakerText != null)
            {
                // Null becomes an empty string, so passing null clears the label.
                speakerText.text = name ?? string.Empty;
            }
        }

        public void SetDialogue(string text)
        {
            if (dialogueText != null)
            {
                dialogueText.text = text ?? string.Empty;
            }
        }

        public void ShowDialogue(bool show)
        {
            if (dialogueRoot != null)
            {
                dialogueRoot.SetActive(show);
            }
        }

        public void ShowTutorial(bool show)
        {
            if (tutorialRoot != null)
            {
                tutorialRoot.SetActive(show);
            }
        }

        public void ShowBackground(bool show)
        {
            if (backgroundPanel != null)
            {
                backgroundPanel.gameObject.SetActive(show);
            }
        }

        public void SetTutorial(string title, string body)
        {
            if (tutorialTitle != null)
            {
                tutorialTitle.text = title ?? string.Empty;
            }

            if (tutorialBody != null)
            {
                tutorialBody.text = body ?? string.Empty;
            }
        }

        public void ShowNextIcon(bool show)
        {
            if (nextIcon == null)
            {
                return;
            }

            // Resets the alpha to full when toggled. While the icon stays active, Update
            // overwrites the alpha on the next frame.
            nextIcon.gameObject.SetActive(show);
            if (nextIconCanvasGroup != null)
            {
                nextIconCanvasGroup.alpha = 1f;
            }
        }

        public void ShowSkipButton(bool show)
        {
            if (skipButton != null)
            {
                skipButton.gameObject.SetActive(show);
            }
        }

        /// <summary>
        /// With no fade panel, the callback runs at once and nothing fades. Otherwise any earlier
        /// fade is stopped first, and its callback is dropped, never invoked. The panel is moved to
        /// the last sibling so it draws over the other children. The target is clamped to the 0..1
        /// range.
        /// </summary>
        public void FadeTo(float targetAlpha, float duration, Action onCompleted)
        {
            if (fadePanel == null)
            {
                onCompleted?.Invoke();
                return;
            }

            if (fadeCoroutine != null)
            {
                StopCoroutine(fadeCoroutine);
            }

            fadePanel.gameObject.SetActive(true);
            fadePanel.transform.SetAsLastSibling();
            fadeCoroutine = StartCoroutine(FadeRoutine(Mathf.Clamp01(targetAlpha), duration, onCompleted));
        }

        /// <summary>
        /// Stops any fade without invoking its callback. It then makes the panel fully transparent,
        /// which also deactivates it.
        /// </summary>
        public void CancelFade()
        {
            if (fadeCoroutine != null)
            {
                StopCoroutine(fadeCoroutine);
                fadeCoroutine = null;
            }

            SetFadeImmediate(0f);
        }

        private IEnumerator FadeRoutine(float targetAlpha, float duration, Action onCompleted)
        {
            // Starts from the panel's current alpha, so an interrupted fade continues from where
            // it stopped instead of jumping.
            float startAlpha = fadePanel.color.a;
            // A zero or negative duration applies the target at once. Because StartCoroutine runs
            // the routine up to its first yield, the callback runs before FadeTo returns.
            if (duration <= 0f)
            {
                SetFadeImmediate(targetAlpha);
                fadeCoroutine = null;
                onCompleted?.Invoke();
                yield break;
            }

            float elapsed = 0f;
            while (elapsed < duration)
            {
                // Unscaled delta keeps the fade moving while timeScale is 0. For example, fading
                // from 0 to 1 over 0.5 s gives an alpha of 0.5 after 0.25 s.
                elapsed += Time.unscaledDeltaTime;
                SetFadeImmediate(Mathf.Lerp(startAlpha, targetAlpha, Mathf.Clamp01(elapsed / duration)));
                yield return null;
            }

            SetFadeImmediate(targetAlpha);
            // The handle is cleared before the callback runs. If onCompleted starts a new FadeTo,
            // that new handle is then kept rather than nulled afterwards.
            fadeCoroutine = null;
            onCompleted?.Invoke();
        }

        private void SetFadeImmediate(float alpha)
        {
            if (fadePanel == null)
            {
                return;
            }

            Color color = fadePanel.color;
            color.a = Mathf.Clamp01(alpha);
            fadePanel.color = color;
            // Keeps the panel's RGB and changes only alpha. At alpha 0 the panel is deactivated,
            // so a transparent overlay is not left active.
            fadePanel.gameObject.SetActive(color.a > 0f);
        }

        private void RequestSkip()
        {
            OnSkipRequested?.Invoke();
        }

        private void ConfigureCanvas()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null)
            {
                canvas = gameObject.AddComponent<Canvas>();
            }

            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overriding sorting with order 200 on the "UI" sorting layer places this canvas above
            // canvases with a lower sort order.
            canvas.overrideSorting = true;
            canvas.sortingLayerName = "UI";
            canvas.sortingOrder = 200;

            CanvasScaler scaler = GetComponent<CanvasScaler>();
            if (scaler == null)
            {
                scaler = gameObject.AddComponent<CanvasScaler>();
            }

            // Blends width and height scaling equally against a 1920x1080 reference. At 3840x2160
            // both axes give 2, so the UI scales by 2.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            // The raycaster lets the skip button receive clicks.
            if (GetComponent<GraphicRaycaster>() == null)
            {
                gameObject.AddComponent<GraphicRaycaster>();
            }
        }

        private void EnsureLayout()
        {
            // Uses the configured Japanese TMP font when available, otherwise the TMP default font
            // asset.
            TMP_FontAsset font = GameUiFontConfig.Load()?.japaneseTmpFont;
            if (font == null)
            {
                font = TMP_Settings.defaultFontAsset;
            }

            // Elements are created in draw order, because later siblings render on top:
            // background, dialogue window, skip button, tutorial window and, last, the fade panel.
            if (backgroundPanel == null)
            {
                // A full-screen black overlay at 58% opacity.
                backgroundPanel = CreateImage("BackgroundPanel", transform, Vector2.zero, Vector2.one, new Color(0.0f, 0.0f, 0.0f, 0.58f));
            }

            if (dialogueRoot == null)
            {
                // Anchors a bottom band spanning 5% to 95% of the width and 4% to 28% of the
                // height.
                Image panel = CreateImage("DialogueWindow", transform, new Vector2(0.05f, 0.04f), new Vector2(0.95f, 0.28f), new Color(0.035f, 0.045f, 0.055f, 0.94f));
                dialogueRoot = panel.gameObject;
            }

            // If dialogueRoot was assigned but this text was not, the text is created inside the
            // assigned root.
            if (speakerText == null)
            {
                // Fills the top 30% of the window across its left 72%, with a 30-unit left inset.
                speakerText = CreateText("SpeakerNameText", dialogueRoot.transform, new Vector2(0f, 0.70f), new Vector2(0.72f, 1f), new Vector2(30f, 4f), new Vector2(-12f, -4f), 30f, TextAlignmentOptions.Left, font);
                speakerText.fontStyle = FontStyles.Bold;
            }

            if (dialogueText == null)
            {
                dialogueText = CreateText("DialogueText", dialogueRoot.transform, new Vector2(0f, 0f), new Vector2(1f, 0.72f), new Vector2(30f, 16f), new Vector2(-80f, -6f), 24f, TextAlignmentOptions.TopLeft, font);
                dialogueText.textWrappingMode = TextWrappingModes.Normal;
                // Text that does not fit is cut off instead of spilling outside the window.
                dialogueText.overflowMode = TextOverflowModes.Truncate;
            }

            if (nextIcon == null)
            {
                nextIcon = CreateText("NextIcon", dialogueRoot.transform, new Vector2(0.92f, 0.02f), new Vector2(0.985f, 0.28f), Vector2.zero, Vector2.zero, 26f, TextAlignmentOptions.Center, font);
                nextIcon.text = "▼";
            }

            nextIconCanvasGroup = nextIcon.GetComponent<CanvasGroup>();
            if (nextIconCanvasGroup == null)
            {
                nextIconCanvasGroup = nextIcon.gameObject.AddComponent<CanvasGroup>();
            }

            if (skipButton == null)
            {
                // Upper-right corner, anchored from 84% to 98% of the width and 75% to 94% of the
                // height.
                skipButton = CreateButton("SkipButton", transform, new Vector2(0.84f, 0.75f), new Vector2(0.98f, 0.94f), "SKIP", font);
            }

            if (tutorialRoot == null)
            {
                Image panel = CreateImage("TutorialWindow", transform, new Vector2(0.22f, 0.25f), new Vector2(0.78f, 0.76f), new Color(0.035f, 0.045f, 0.055f, 0.97f));
                tutorialRoot = panel.gameObject;
            }

            if (tutorialTitle == null)
            {
                tutorialTitle = CreateText("TitleText", tutorialRoot.transform, new Vector2(0.06f, 0.78f), new Vector2(0.94f, 0.94f), Vector2.zero, Vector2.zero, 32f, TextAlignmentOptions.Center, font);
                tutorialTitle.fontStyle = FontStyles.Bold;
            }

            if (tutorialBody == null)
            {
                // The body wraps within the tutorial window's lower area, below the title.
                tutorialBody = CreateText("DescriptionText", tutorialRoot.transform, new Vector2(0.08f, 0.08f), new Vector2(0.92f, 0.75f), Vector2.zero, Vector2.zero, 24f, TextAlignmentOptions.TopLeft, font);
                tutorialBody.textWrappingMode = TextWrappingModes.Normal;
            }

            if (fadePanel == null)
            {
                fadePanel = CreateImage("FadePanel", transform, Vector2.zero, Vector2.one, new Color(0f, 0f, 0f, 0f));
                // Created last so it covers every other child. It does not take raycasts, so it
                // never blocks the skip button.
                fadePanel.raycastTarget = false;
            }
        }

        /// <summary>
        /// Zero offsets make the rect fill exactly the region between its anchors inside the
        /// parent.
        /// </summary>
        private static Image CreateImage(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            HitboxLayerUtility.ApplyLayer(go, "UI");

            RectTransform rect = go.AddComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            Image image = go.AddComponent<Image>();
            image.color = color;
            return image;
        }

        /// <summary>
        /// offsetMin insets the left and bottom edges, and offsetMax insets the right and top
        /// edges. For example, the dialogue text's (30,16) and (-80,-6) keep it 80 units clear of
        /// the right edge, where the next icon sits. Labels never take raycasts.
        /// </summary>
        private static TextMeshProUGUI CreateText(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, float fontSize, TextAlignmentOptions alignment, TMP_FontAsset font)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            HitboxLayerUtility.ApplyLayer(go, "UI");

            RectTransform rect = go.AddComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;

            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            text.font = font;
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.color = Color.white;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// The Image serves as the button's background colour, and the label fills the whole button
        /// rect.
        /// </summary>
        private static Button CreateButton(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, string labelText, TMP_FontAsset font)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            HitboxLayerUtility.ApplyLayer(go, "UI");

            RectTransform rect = go.AddComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            Image background = go.AddComponent<Image>();
            background.color = new Color(0.17f, 0.22f, 0.27f, 1f);

            Button button = go.AddComponent<Button>();
            go.AddComponent<UIButtonFeedback>();

            CreateText("Label", go.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, 18f, TextAlignmentOptions.Center, font).text = labelText;
            return button;
        }
    }
}
