/*
 * Builds the whole game UI in code when the component wakes, with no prefabs: one main canvas
 * holds the title and menu texts, four menu buttons, the battle HUD and a pool of 42 preparation
 * buttons, and separate overlay canvases hold the title dialog, gender choice, settings and pause
 * menu, stacked by sorting order 0, 10, 30, 20 and 100. GameManager drives the screens through the
 * public Show and Hide methods. Each of these first toggles groups of objects and then rebinds the
 * shared buttons with new labels and listeners. The settings screen is shared by title and pause,
 * and settingsReturnTarget records which one it returns to. The preparation screen is rebuilt from
 * game state on every refresh.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem.UI;

namespace ZombieDefense
{
    /// <summary>
    /// Canvas UI を Prefab なしで実行時生成する最小管理クラス。
    /// 日付・ゲームオーバー・クリアなどの表示状態を担当する。
    /// </summary>
    public sealed class UIManager : MonoBehaviour
    {
        /// <summary>
        /// Picks the colours that ApplyButtonStyle uses. The style only sets the look. Whether a
        /// button can be clicked is passed separately as an interactable flag, so a button can look
        /// like Upgrade and still be clickable or not.
        /// </summary>
        private enum ButtonStyle
        {
            Default,
            Primary,
            Selected,
            Owned,
            Equipped,
            Upgrade,
            Info,
            Disabled,
        }

        /// <summary>
        /// The member order matches the tab button slots 0 to 5 used by DrawPreparationTabs, and
        /// PreparationTabCount must equal the number of members, because content buttons start at
        /// that index.
        /// </summary>
        private enum PreparationTab
        {
            Weapons,
            WeaponUpgrade,
            Barriers,
            Npc,
            Communication,
            Rush,
        }

        /// <summary>
        /// Records which screen CloseSettings returns to. HidePause and HidePauseImmediate also
        /// read it to decide whether the settings canvas belongs to the pause flow.
        /// </summary>
        private enum SettingsReturnTarget
        {
            Title,
            Pause,
        }

        /// <summary>
        /// Main canvas. The CreateText and CreateButton overloads without a parent attach their
        /// objects here.
        /// </summary>
        private Canvas canvas;
        /// <summary>
        /// Full-screen picture behind the title menu. It is shown only by ShowTitle and
        /// ShowGenderSelection.
        /// </summary>
        private Image titleBackground;
        /// <summary>
        /// The title and subtitle texts are shared by the title, result, story, game-over and
        /// preparation screens. Each screen sets only some layout fields, so values left by an
        /// earlier screen carry over unless they are reset.
        /// </summary>
        private TextMeshProUGUI titleText;
        private TextMeshProUGUI subtitleText;
        private TextMeshProUGUI hudText;
        /// <summary>
        /// The primary and secondary buttons are rebound by every menu screen. ConfigureButton
        /// removes the old click listener before it adds the new one.
        /// </summary>
        private Button primaryButton;
        private Button continueButton;
        private Button secondaryButton;
        private Button titleQuitButton;
        /// <summary>
        /// Confirmation and notice dialog for the title menu. Its full-screen shade sits over the
        /// main canvas.
        /// </summary>
        private Canvas titleDialogCanvas;
        private TextMeshProUGUI titleDialogMessageText;
        private Button titleDialogConfirmButton;
        private Button titleDialogCancelButton;
        private Canvas genderSelectCanvas;
        private TextMeshProUGUI genderSelectTitleText;
        private Button maleButton;
        private Button femaleButton;
        private Canvas settingsCanvas;
        private Slider masterVolumeSlider;
        private Slider bgmVolumeSlider;
        private Slider seVolumeSlider;
        private TextMeshProUGUI masterVolumeValueText;
        private TextMeshProUGUI bgmVolumeValueText;
        private TextMeshProUGUI seVolumeValueText;
        private Button settingsBackButton;
        private Canvas pauseCanvas;
        private Button pauseResumeButton;
        private Button pauseSettingsButton;
        private Button pauseTitleButton;
        /// <summary>
        /// Kept as a field so that ShowPause can call SuppressNextSelection on it before it moves
        /// focus to the resume button.
        /// </summary>
        private PauseMenuButtonAudioFeedback pauseResumeAudioFeedback;
        private UiAudioPlayer uiAudioPlayer;
        /// <summary>
        /// Number of tab slots at the front of preparationButtons. Content buttons start at this
        /// index.
        /// </summary>
        private const int PreparationTabCount = 6;
        /// <summary>
        /// Pool of 42 buttons reused on every preparation refresh. Slots 0 to 5 are the tabs, 6 to
        /// 39 hold tab content and 40 to 41 hold the fixed start-day and return-to-title buttons.
        /// </summary>
        private readonly List<Button> preparationButtons = new List<Button>();
        /// <summary>
        /// Kept between visits, so the preparation screen reopens on the last tab the player chose.
        /// </summary>
        private PreparationTab activePreparationTab = PreparationTab.Weapons;
        /// <summary>
        /// When this is false, ApplyPreparationInputState turns off every visible preparation
        /// button. Buttons become clickable again only when RefreshPreparation restyles them.
        /// </summary>
        private bool preparationInputEnabled = true;
        /// <summary>
        /// Captured when settings open and restored only when closing back to the pause menu,
        /// because the title path hides the HUD anyway.
        /// </summary>
        private bool settingsPreviousHudVisible;
        private SettingsReturnTarget settingsReturnTarget = SettingsReturnTarget.Title;
        /// <summary>
        /// TMP font given to every text made by CreateText. It must be resolved before any Create
        /// method runs.
        /// </summary>
        private TMP_FontAsset defaultFont;

        /// <summary>
        /// The audio player is added first because CreatePauseCanvas hands it to the pause button
        /// feedback components. The font is resolved before any text is made. CreateCanvas runs
        /// first because it makes sure an EventSystem exists. When the settings and pause canvases
        /// are built, AudioManager.Instance and GameManager.Instance are dereferenced, so both must
        /// already exist.
        /// </summary>
        private void Awake()
        {
            uiAudioPlayer = gameObject.AddComponent<UiAudioPlayer>();
            // If the config fails to load, or has no Japanese font, the next check falls back to
            // TMP's project default font.
            defaultFont = GameUiFontConfig.Load()?.japaneseTmpFont;
            if (defaultFont == null)
            {
                defaultFont = TMP_Settings.defaultFontAsset;
            }
            CreateCanvas();
            CreateTitleDialogCanvas();
            CreateGenderSelectCanvas();
            CreateSettingsCanvas();
            CreatePauseCanvas();
        }

        /// <summary>
        /// Rewrites the HUD text every frame, but only in the Battle state. With no GameManager it
        /// does nothing.
        /// </summary>
        private void Update()
        {
            if (GameManager.Instance != null && GameManager.Instance.State == GameState.Battle)
            {
                UpdateBattleHud();
            }
        }

        /// <summary>
        /// Resets the preparation input lock, closes every overlay, shows the title background and
        /// menu, and hides the preparation pool and the HUD before relabelling the four menu
        /// buttons.
        /// </summary>
        public void ShowTitle(string title, string subtitle)
        {
            preparationInputEnabled = true;
            SetSettingsVisible(false);
            SetTitleDialogVisible(false);
            SetGenderSelectVisible(false);
            SetTitleBackgroundVisible(true);
            SetMenuVisible(true);
            SetPreparationVisible(false);
            hudText.gameObject.SetActive(false);
            // Restores the title positions and font sizes, because the preparation, result and
            // story screens resize or move the same title, subtitle and button objects.
            ConfigureTitleMenuLayout();

            titleText.text = title;
            subtitleText.text = subtitle;

            // Whether a save exists is checked later by RequestNewGame, when the button is
            // clicked, not here.
            ConfigureButton(primaryButton, "ゲーム開始", RequestNewGame);
            ApplyButtonStyle(primaryButton, ButtonStyle.Primary, true);

            // The continue button is shown even with no save. RequestContinue handles that case by
            // opening a notice dialog.
            ConfigureContinueButton();
            ConfigureButton(secondaryButton, "設定", OpenSettings);
            ApplyButtonStyle(secondaryButton, ButtonStyle.Default, true);
            ConfigureButton(titleQuitButton, "ゲーム終了", QuitGame);
            ApplyButtonStyle(titleQuitButton, ButtonStyle.Default, true);
            // ConfigureButton has just activated the quit button, and this line sets its final
            // visibility. SupportsQuitButton returns true, so the button stays visible.
            titleQuitButton.gameObject.SetActive(SupportsQuitButton());
        }

        /// <summary>
        /// Hides the menu but keeps the title background behind the gender canvas. The lambdas read
        /// GameManager.Instance at click time, not when the buttons are configured.
        /// </summary>
        public void ShowGenderSelection()
        {
            SetSettingsVisible(false);
            SetTitleDialogVisible(false);
            SetTitleBackgroundVisible(true);
            SetMenuVisible(false);
            SetPreparationVisible(false);
            hudText.gameObject.SetActive(false);
            genderSelectTitleText.text = "プレイヤーを選択してください";
            ConfigureButton(maleButton, "男性", () => GameManager.Instance.SelectPlayerGender(PlayerGender.Male));
            ConfigureButton(femaleButton, "女性", () => GameManager.Instance.SelectPlayerGender(PlayerGender.Female));
            SetGenderSelectVisible(true);
        }

        /// <summary>
        /// Calls UpdateBattleHud at once so the HUD has current values before the first Update.
        /// After that, Update keeps it current while the state is Battle.
        /// </summary>
        public void ShowBattle()
        {
            SetSettingsVisible(false);
            SetGenderSelectVisible(false);
            SetTitleBackgroundVisible(false);
            SetMenuVisible(false);
            SetPreparationVisible(false);
            hudText.gameObject.SetActive(true);
            UpdateBattleHud();
        }

        /// <summary>
        /// ポーズ用メニューを表示し、再開ボタンへ EventSystem のキーボード/ゲームパッド選択を移します。
        /// </summary>
        public void ShowPause()
        {
            // The canvas is activated before the selection moves, because the resume button must
            // be active to be selected.
            pauseCanvas.gameObject.SetActive(true);
            uiAudioPlayer.Play(UiAudioCue.Open);
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem != null)
            {
                // Selecting null first matters because the EventSystem ignores a request to select
                // the object that is already selected. Clearing it makes the resume button receive
                // a fresh select event. SuppressNextSelection is called just before that
                // programmatic selection.
                pauseResumeAudioFeedback.SuppressNextSelection();
                eventSystem.SetSelectedGameObject(null);
                eventSystem.SetSelectedGameObject(pauseResumeButton.gameObject);
            }
        }

        /// <summary>
        /// ポーズ関連UIを非表示にし、選択状態を残さないよう既定状態へ戻す。
        /// </summary>
        public void HidePause(bool cancelledByEscape)
        {
            // The settings canvas counts as part of pause only when it was opened from the pause
            // menu, so settings opened from the title are never closed here.
            bool wasPauseMenuVisible = pauseCanvas != null && pauseCanvas.gameObject.activeSelf;
            bool wasPauseSettingsVisible = settingsReturnTarget == SettingsReturnTarget.Pause
                && settingsCanvas != null
                && settingsCanvas.gameObject.activeSelf;
            // When neither pause screen is visible, it returns early, so no close or cancel sound
            // plays and the return target is left as it is.
            if (!wasPauseMenuVisible && !wasPauseSettingsVisible)
            {
                return;
            }

            // EventSystem上の選択済みボタンが無効化され得るため、先に選択を外す。
            ClearPauseSelection();
            if (pauseCanvas != null)
            {
                pauseCanvas.gameObject.SetActive(false);
            }
            if (wasPauseSettingsVisible)
            {
                SetSettingsVisible(false);
            }
            // Resetting the target to Title means a later settings visit from the title menu does
            // not return to a hidden pause menu.
            settingsReturnTarget = SettingsReturnTarget.Title;
            // Escape plays the Cancel cue. Any other way of closing plays Close.
            uiAudioPlayer.Play(cancelledByEscape ? UiAudioCue.Cancel : UiAudioCue.Close);
        }

        /// <summary>
        /// Silent version of HidePause. It plays no cue and runs even when nothing is visible. It
        /// closes settings whenever the return target is Pause, whether or not the settings canvas
        /// is showing.
        /// </summary>
        public void HidePauseImmediate()
        {
            if (pauseCanvas == null)
            {
                return;
            }

            ClearPauseSelection();
            pauseCanvas.gameObject.SetActive(false);
            if (settingsReturnTarget == SettingsReturnTarget.Pause)
            {
                SetSettingsVisible(false);
                settingsReturnTarget = SettingsReturnTarget.Title;
            }
        }

        /// <summary>
        /// Returns true only when settings opened from pause are on screen. In that case it closes
        /// them back to the pause menu with the Cancel cue. Otherwise it changes nothing and
        /// returns false.
        /// </summary>
        public bool TryClosePauseSettingsFromEscape()
        {
            if (settingsReturnTarget != SettingsReturnTarget.Pause
                || settingsCanvas == null
                || !settingsCanvas.gameObject.activeSelf)
            {
                return false;
            }

            CloseSettings(true);
            return true;
        }

        /// <summary>
        /// Clears the EventSystem selection only when the selected object is inside the pause or
        /// settings canvas, so a selection elsewhere stays in place. IsChildOf also counts the
        /// canvas transform itself.
        /// </summary>
        private void ClearPauseSelection()
        {
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem == null || eventSystem.currentSelectedGameObject == null)
            {
                return;
            }

            Transform selected = eventSystem.currentSelectedGameObject.transform;
            bool isPauseControl = pauseCanvas != null && selected.IsChildOf(pauseCanvas.transform);
            bool isSettingsControl = settingsCanvas != null && selected.IsChildOf(settingsCanvas.transform);
            if (isPauseControl || isSettingsControl)
            {
                eventSystem.SetSelectedGameObject(null);
            }
        }

        /// <summary>
        /// Hides the title extras (quit and continue) that SetMenuVisible(true) would otherwise not
        /// touch. It then shows a one-button menu. The subtitle is given the standard 900 by 70
        /// box, and primaryButton keeps whatever colour style it last had.
        /// </summary>
        public void ShowResult(string title, string subtitle)
        {
            SetSettingsVisible(false);
            SetTitleBackgroundVisible(false);
            titleQuitButton.gameObject.SetActive(false);
            continueButton.gameObject.SetActive(false);
            SetGenderSelectVisible(false);
            SetMenuVisible(true);
            SetPreparationVisible(false);
            hudText.gameObject.SetActive(false);
            subtitleText.rectTransform.sizeDelta = new Vector2(900f, 70f);
            titleText.text = title;
            subtitleText.text = subtitle;
            // Binds the StartNextDay method of the GameManager instance that exists now. A method
            // group captures its target when the delegate is created.
            ConfigureButton(primaryButton, "次の日を開始", GameManager.Instance.StartNextDay);
            secondaryButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Same one-button layout as ShowResult, but the subtitle box grows to 980 by 150 so that
        /// several lines of body text fit. The label and the continue action come from the caller.
        /// </summary>
        public void ShowStory(string title, string body, string buttonLabel, UnityEngine.Events.UnityAction onContinue)
        {
            SetSettingsVisible(false);
            SetTitleBackgroundVisible(false);
            titleQuitButton.gameObject.SetActive(false);
            continueButton.gameObject.SetActive(false);
            SetGenderSelectVisible(false);
            SetMenuVisible(true);
            SetPreparationVisible(false);
            hudText.gameObject.SetActive(false);
            subtitleText.rectTransform.sizeDelta = new Vector2(980f, 150f);
            titleText.text = title;
            subtitleText.text = body;
            ConfigureButton(primaryButton, buttonLabel, onContinue);
            secondaryButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Two-button layout. The primary button retries the current day from preparation and the
        /// secondary button returns to the title. Both are bound to the GameManager instance that
        /// exists when this runs.
        /// </summary>
        public void ShowGameOver(string reason)
        {
            SetSettingsVisible(false);
            SetTitleBackgroundVisible(false);
            titleQuitButton.gameObject.SetActive(false);
            continueButton.gameObject.SetActive(false);
            SetGenderSelectVisible(false);
            SetMenuVisible(true);
            SetPreparationVisible(false);
            hudText.gameObject.SetActive(false);
            subtitleText.rectTransform.sizeDelta = new Vector2(900f, 70f);
            titleText.text = "ゲームオーバー";
            subtitleText.text = reason;
            ConfigureButton(primaryButton, "準備画面から再挑戦", GameManager.Instance.RetryCurrentDay);
            ConfigureButton(secondaryButton, "タイトルへ戻る", GameManager.Instance.ShowTitle);
            secondaryButton.gameObject.SetActive(true);
        }

        /// <summary>
        /// Hides the other screens and leaves the preparation pool to RefreshPreparation. That
        /// method hides all 42 buttons before it activates the ones the current tab needs.
        /// </summary>
        public void ShowPreparation()
        {
            SetSettingsVisible(false);
            SetGenderSelectVisible(false);
            SetTitleBackgroundVisible(false);
            SetMenuVisible(false);
            hudText.gameObject.SetActive(false);
            RefreshPreparation();
        }

        /// <summary>
        /// 通信演出中はゲームプレイUIを隠す。
        /// </summary>
        public void HideForScenario()
        {
            SetSettingsVisible(false);
            SetGenderSelectVisible(false);
            SetTitleBackgroundVisible(false);
            SetMenuVisible(false);
            SetPreparationVisible(false);
            hudText.gameObject.SetActive(false);
        }

        /// <summary>
        /// Enabling input during the Preparation state rebuilds the screen, because that is the
        /// only path that sets interactable back to true. Disabling input, or enabling it in any
        /// other state, only runs ApplyPreparationInputState. That method returns at once when
        /// input is enabled.
        /// </summary>
        public void SetPreparationInputEnabled(bool inputEnabled)
        {
            preparationInputEnabled = inputEnabled;
            if (inputEnabled
                && GameManager.Instance != null
                && GameManager.Instance.State == GameState.Preparation)
            {
                RefreshPreparation();
            }
            else
            {
                ApplyPreparationInputState();
            }
        }

        /// <summary>
        /// Canvas Scaler with a 1920 by 1080 reference and a match of 0.5 blends width and height
        /// scaling equally. All sizes and offsets below are in those reference units.
        /// </summary>
        private void CreateCanvas()
        {
            EnsureEventSystem();

            var canvasGo = new GameObject("Runtime UI");
            // SetParent with worldPositionStays false keeps the new object's local values. The
            // canvas goes under this object, so it is destroyed along with this object.
            canvasGo.transform.SetParent(transform, false);
            HitboxLayerUtility.ApplyLayer(canvasGo, "UI");
            canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingLayerName = "UI";
            canvas.sortingOrder = 0;

            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            canvasGo.AddComponent<GraphicRaycaster>();

            // Created before every other child and then moved to the first sibling, so it draws
            // behind all main-canvas elements.
            titleBackground = CreateFullScreenBackground("Title Background", canvas.transform, "ils/title");
            titleText = CreateText("Title", new Vector2(0.5f, 0.68f), new Vector2(900f, 80f), 42, TextAnchor.MiddleCenter);
            subtitleText = CreateText("Subtitle", new Vector2(0.5f, 0.57f), new Vector2(900f, 70f), 22, TextAnchor.MiddleCenter);
            hudText = CreateText("Battle HUD", new Vector2(0.01f, 0.99f), new Vector2(420f, 110f), 20, TextAnchor.UpperLeft);

            // These positions serve the result, story and game-over screens. ShowTitle moves the
            // same buttons through ConfigureTitleMenuLayout.
            primaryButton = CreateButton("Primary Button", new Vector2(0.5f, 0.46f), new Vector2(220f, 58f));
            continueButton = CreateButton("Continue Button", new Vector2(0.5f, 0.37f), new Vector2(220f, 58f));
            secondaryButton = CreateButton("Secondary Button", new Vector2(0.5f, 0.28f), new Vector2(220f, 58f));
            titleQuitButton = CreateButton("Quit Button", new Vector2(0.5f, 0.19f), new Vector2(220f, 58f));
            // Continue and quit start hidden. Only the title flow turns them on.
            continueButton.gameObject.SetActive(false);
            titleQuitButton.gameObject.SetActive(false);

            // The pool is created last, so its buttons are later siblings and draw above the menu
            // texts and buttons.
            CreatePreparationButtons();
        }

        /// <summary>
        /// The title shrinks between 32 and 50 points and does not wrap, so a long title gets
        /// smaller instead of breaking onto a second line. The subtitle wraps inside a narrower 560
        /// px box. The four buttons are stacked 0.09 of the screen height apart.
        /// </summary>
        private void ConfigureTitleMenuLayout()
        {
            ConfigureCenteredRect(titleText.rectTransform, new Vector2(0.5f, 0.72f), new Vector2(1400f, 100f));
            titleText.fontSize = 50f;
            titleText.enableAutoSizing = true;
            titleText.fontSizeMin = 32f;
            titleText.fontSizeMax = 50f;
            titleText.textWrappingMode = TextWrappingModes.NoWrap;
            titleText.color = new Color(0.96f, 0.98f, 1f);
            titleText.outlineColor = new Color32(3, 8, 14, 230);
            titleText.outlineWidth = 0.16f;

            ConfigureCenteredRect(subtitleText.rectTransform, new Vector2(0.5f, 0.59f), new Vector2(560f, 92f));
            subtitleText.fontSize = 24f;
            subtitleText.enableAutoSizing = false;
            subtitleText.textWrappingMode = TextWrappingModes.Normal;
            subtitleText.color = new Color(0.82f, 0.91f, 0.96f);
            subtitleText.outlineColor = new Color32(3, 8, 14, 220);
            subtitleText.outlineWidth = 0.12f;

            ConfigureTitleButtonLayout(primaryButton, 0.44f);
            ConfigureTitleButtonLayout(continueButton, 0.35f);
            ConfigureTitleButtonLayout(secondaryButton, 0.26f);
            ConfigureTitleButtonLayout(titleQuitButton, 0.17f);
        }

        /// <summary>
        /// With both anchors on one point, the rect has a fixed size in reference pixels.
        /// anchoredPosition is reset to zero so that the pivot, the centre, sits exactly on that
        /// point.
        /// </summary>
        private static void ConfigureCenteredRect(RectTransform rect, Vector2 anchor, Vector2 size)
        {
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = size;
        }

        /// <summary>
        /// The label box is 292 by 52 inside a 320 by 60 button, which leaves 14 px at each side
        /// and 4 px top and bottom. Auto sizing from 16 to 22 points keeps one-line labels inside
        /// it.
        /// </summary>
        private static void ConfigureTitleButtonLayout(Button button, float anchorY)
        {
            ConfigureCenteredRect(button.GetComponent<RectTransform>(), new Vector2(0.5f, anchorY), new Vector2(320f, 60f));
            TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>();
            label.fontSize = 22f;
            label.enableAutoSizing = true;
            label.fontSizeMin = 16f;
            label.fontSizeMax = 22f;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.rectTransform.sizeDelta = new Vector2(292f, 52f);
        }

        /// <summary>
        /// Anchors stretch from 0 to 1 with zero offsets, so the image fills its parent at any
        /// resolution. LoadAll takes the first sprite found under the resource path. If none are
        /// found, the sprite stays null and the Image draws as a plain rectangle in its colour.
        /// </summary>
        private static Image CreateFullScreenBackground(string name, Transform parent, string resourcePath)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.SetAsFirstSibling();
            HitboxLayerUtility.ApplyLayer(go, "UI");
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            Image image = go.AddComponent<Image>();
            Sprite[] sprites = Resources.LoadAll<Sprite>(resourcePath);
            image.sprite = sprites != null && sprites.Length > 0 ? sprites[0] : null;
            image.color = Color.white;
            // raycastTarget is off so the background never catches clicks meant for the buttons on
            // the same canvas.
            image.raycastTarget = false;
            image.preserveAspect = false;
            // Starts hidden. SetTitleBackgroundVisible turns it on for the title and gender
            // screens.
            image.gameObject.SetActive(false);
            return image;
        }

        /// <summary>
        /// Sorting order 10 puts it above the main canvas. The scaler leaves match at its default
        /// of 0, so this canvas scales with screen width only.
        /// </summary>
        private void CreateGenderSelectCanvas()
        {
            var canvasGo = new GameObject("GenderSelectCanvas");
            canvasGo.transform.SetParent(transform, false);
            HitboxLayerUtility.ApplyLayer(canvasGo, "UI");
            genderSelectCanvas = canvasGo.AddComponent<Canvas>();
            genderSelectCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            genderSelectCanvas.overrideSorting = true;
            genderSelectCanvas.sortingLayerName = "UI";
            genderSelectCanvas.sortingOrder = 10;

            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            canvasGo.AddComponent<GraphicRaycaster>();

            genderSelectTitleText = CreateText("Gender Select Title", new Vector2(0.5f, 0.64f), new Vector2(900f, 80f), 36, TextAnchor.MiddleCenter, genderSelectCanvas.transform);
            maleButton = CreateButton("MaleButton", new Vector2(0.5f, 0.49f), new Vector2(260f, 64f), genderSelectCanvas.transform);
            femaleButton = CreateButton("FemaleButton", new Vector2(0.5f, 0.38f), new Vector2(260f, 64f), genderSelectCanvas.transform);
            // Built with its own texts and buttons and then hidden until ShowGenderSelection sets
            // the labels and listeners.
            SetGenderSelectVisible(false);
        }

        /// <summary>
        /// Sorting order 30 puts the dialog above the main, gender and settings canvases. The dark
        /// shade covers the whole screen and is a raycast target, so clicks cannot reach the title
        /// menu under it.
        /// </summary>
        private void CreateTitleDialogCanvas()
        {
            var canvasGo = new GameObject("TitleDialogCanvas");
            canvasGo.transform.SetParent(transform, false);
            HitboxLayerUtility.ApplyLayer(canvasGo, "UI");
            titleDialogCanvas = canvasGo.AddComponent<Canvas>();
            titleDialogCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            titleDialogCanvas.overrideSorting = true;
            titleDialogCanvas.sortingLayerName = "UI";
            titleDialogCanvas.sortingOrder = 30;

            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            canvasGo.AddComponent<GraphicRaycaster>();

            var shade = new GameObject("Title Dialog Background");
            shade.transform.SetParent(titleDialogCanvas.transform, false);
            HitboxLayerUtility.ApplyLayer(shade, "UI");
            RectTransform shadeRect = shade.AddComponent<RectTransform>();
            shadeRect.anchorMin = Vector2.zero;
            shadeRect.anchorMax = Vector2.one;
            shadeRect.offsetMin = Vector2.zero;
            shadeRect.offsetMax = Vector2.zero;
            Image shadeImage = shade.AddComponent<Image>();
            shadeImage.color = new Color(0.02f, 0.025f, 0.03f, 0.9f);

            titleDialogMessageText = CreateText(
                "Title Dialog Message",
                new Vector2(0.5f, 0.58f),
                new Vector2(900f, 150f),
                28,
                TextAnchor.MiddleCenter,
                titleDialogCanvas.transform);
            // The confirm and cancel buttons sit side by side at x 0.43 and 0.57. RequestContinue
            // moves confirm to the centre when it is the only button, and
            // ShowNewGameOverwriteConfirmation moves it back.
            titleDialogConfirmButton = CreateButton(
                "Title Dialog Confirm Button",
                new Vector2(0.43f, 0.42f),
                new Vector2(220f, 58f),
                titleDialogCanvas.transform);
            titleDialogCancelButton = CreateButton(
                "Title Dialog Cancel Button",
                new Vector2(0.57f, 0.42f),
                new Vector2(220f, 58f),
                titleDialogCanvas.transform);
            SetTitleDialogVisible(false);
        }

        /// <summary>
        /// Sorting order 20 puts settings above the gender canvas and below the title dialog and
        /// pause canvas. Its nearly opaque background hides whatever is open underneath.
        /// </summary>
        private void CreateSettingsCanvas()
        {
            var canvasGo = new GameObject("SettingsCanvas");
            canvasGo.transform.SetParent(transform, false);
            HitboxLayerUtility.ApplyLayer(canvasGo, "UI");
            settingsCanvas = canvasGo.AddComponent<Canvas>();
            settingsCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            settingsCanvas.overrideSorting = true;
            settingsCanvas.sortingLayerName = "UI";
            settingsCanvas.sortingOrder = 20;

            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            canvasGo.AddComponent<GraphicRaycaster>();

            var background = new GameObject("Settings Background");
            background.transform.SetParent(settingsCanvas.transform, false);
            HitboxLayerUtility.ApplyLayer(background, "UI");
            RectTransform bgRect = background.AddComponent<RectTransform>();
            bgRect.anchorMin = Vector2.zero;
            bgRect.anchorMax = Vector2.one;
            bgRect.offsetMin = Vector2.zero;
            bgRect.offsetMax = Vector2.zero;
            Image image = background.AddComponent<Image>();
            image.color = new Color(0.03f, 0.04f, 0.05f, 0.97f);

            TextMeshProUGUI title = CreateText("Settings Title", new Vector2(0.5f, 0.74f), new Vector2(700f, 80f), 42, TextAnchor.MiddleCenter, settingsCanvas.transform);
            title.text = "設定";

            // The rows sit 0.12 apart vertically. Each slider writes straight to the AudioManager
            // instance read here, during Awake.
            CreateVolumeRow("Master Volume", "マスター音量", 0.6f, out masterVolumeSlider, out masterVolumeValueText, AudioManager.Instance.SetMasterVolume);
            CreateVolumeRow("BGM Volume", "BGM音量", 0.48f, out bgmVolumeSlider, out bgmVolumeValueText, AudioManager.Instance.SetBgmVolume);
            CreateVolumeRow("SE Volume", "SE音量", 0.36f, out seVolumeSlider, out seVolumeValueText, AudioManager.Instance.SetSeVolume);
            settingsBackButton = CreateButton("Settings Back Button", new Vector2(0.5f, 0.2f), new Vector2(260f, 64f), settingsCanvas.transform);
            // The back button is bound only once. The parameterless CloseSettings decides where to
            // return by reading settingsReturnTarget at click time.
            ConfigureButton(settingsBackButton, "戻る", CloseSettings);
            SetSettingsVisible(false);
        }

        /// <summary>
        /// Builds one row: a right-aligned label at x 0.31, the slider at 0.55 and a left-aligned
        /// percent text at 0.75. The value text is left empty here. RefreshSettingsValues fills it
        /// each time settings open.
        /// </summary>
        private void CreateVolumeRow(
            string objectName,
            string label,
            float anchorY,
            out Slider slider,
            out TextMeshProUGUI valueText,
            UnityEngine.Events.UnityAction<float> onChanged)
        {
            TextMeshProUGUI labelText = CreateText(
                objectName + " Label",
                new Vector2(0.31f, anchorY),
                new Vector2(300f, 52f),
                24,
                TextAnchor.MiddleRight,
                settingsCanvas.transform);
            labelText.text = label;

            slider = CreateSlider(objectName + " Slider", new Vector2(0.55f, anchorY), new Vector2(480f, 32f), settingsCanvas.transform);
            // Listeners run in the order they are added, so the audio setter runs before the
            // percent text updates.
            slider.onValueChanged.AddListener(onChanged);
            // The row is identified later by objectName. UpdateVolumeValueText compares it with
            // the exact strings "Master Volume" and "BGM Volume".
            slider.onValueChanged.AddListener(value => UpdateVolumeValueText(objectName, value));

            valueText = CreateText(objectName + " Value", new Vector2(0.75f, anchorY), new Vector2(130f, 52f), 22, TextAnchor.MiddleLeft, settingsCanvas.transform);
        }

        /// <summary>
        /// Builds a slider with the same child layout as Unity's stock one: a background, a fill
        /// area holding the fill, and a handle slide area holding the handle. The Slider component
        /// then moves the fill and handle by their anchors.
        /// </summary>
        private Slider CreateSlider(string name, Vector2 anchor, Vector2 size, Transform parent)
        {
            var sliderGo = new GameObject(name);
            sliderGo.transform.SetParent(parent, false);
            HitboxLayerUtility.ApplyLayer(sliderGo, "UI");
            RectTransform sliderRect = sliderGo.AddComponent<RectTransform>();
            sliderRect.anchorMin = anchor;
            sliderRect.anchorMax = anchor;
            sliderRect.pivot = new Vector2(0.5f, 0.5f);
            sliderRect.sizeDelta = size;

            var background = new GameObject("Background");
            background.transform.SetParent(sliderGo.transform, false);
            HitboxLayerUtility.ApplyLayer(background, "UI");
            RectTransform backgroundRect = background.AddComponent<RectTransform>();
            // The track and fill take the middle 36% of the slider's height, about 11.5 px of the
            // 32 px row.
            backgroundRect.anchorMin = new Vector2(0f, 0.32f);
            backgroundRect.anchorMax = new Vector2(1f, 0.68f);
            backgroundRect.offsetMin = Vector2.zero;
            backgroundRect.offsetMax = Vector2.zero;
            Image backgroundImage = background.AddComponent<Image>();
            backgroundImage.color = new Color(0.12f, 0.15f, 0.17f, 1f);

            var fillArea = new GameObject("Fill Area");
            fillArea.transform.SetParent(sliderGo.transform, false);
            HitboxLayerUtility.ApplyLayer(fillArea, "UI");
            RectTransform fillAreaRect = fillArea.AddComponent<RectTransform>();
            fillAreaRect.anchorMin = new Vector2(0f, 0.32f);
            fillAreaRect.anchorMax = new Vector2(1f, 0.68f);
            // The fill area is inset 6 px at each side. The handle area is inset 14 px, half the
            // 28 px handle, so the handle stays inside the slider at both ends.
            fillAreaRect.offsetMin = new Vector2(6f, 0f);
            fillAreaRect.offsetMax = new Vector2(-6f, 0f);

            var fill = new GameObject("Fill");
            fill.transform.SetParent(fillArea.transform, false);
            HitboxLayerUtility.ApplyLayer(fill, "UI");
            RectTransform fillRect = fill.AddComponent<RectTransform>();
            // Zero size delta lets the fill exactly follow the anchors that the Slider assigns
            // from its value.
            fillRect.sizeDelta = Vector2.zero;
            Image fillImage = fill.AddComponent<Image>();
            fillImage.color = new Color(0.63f, 1f, 0.24f, 1f);

            var handleArea = new GameObject("Handle Slide Area");
            handleArea.transform.SetParent(sliderGo.transform, false);
            HitboxLayerUtility.ApplyLayer(handleArea, "UI");
            RectTransform handleAreaRect = handleArea.AddComponent<RectTransform>();
            handleAreaRect.anchorMin = Vector2.zero;
            handleAreaRect.anchorMax = Vector2.one;
            handleAreaRect.offsetMin = new Vector2(14f, 0f);
            handleAreaRect.offsetMax = new Vector2(-14f, 0f);

            var handle = new GameObject("Handle");
            handle.transform.SetParent(handleArea.transform, false);
            HitboxLayerUtility.ApplyLayer(handle, "UI");
            RectTransform handleRect = handle.AddComponent<RectTransform>();
            handleRect.sizeDelta = new Vector2(28f, 28f);
            Image handleImage = handle.AddComponent<Image>();
            handleImage.color = Color.white;

            Slider slider = sliderGo.AddComponent<Slider>();
            slider.fillRect = fillRect;
            slider.handleRect = handleRect;
            // The handle image is the target graphic, so selection and press tints show on the
            // handle.
            slider.targetGraphic = handleImage;
            slider.direction = Slider.Direction.LeftToRight;
            // A continuous range of 0 to 1 matches the volume values read in RefreshSettingsValues
            // and the clamp in FormatVolumePercent.
            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.wholeNumbers = false;
            return slider;
        }

        private void OpenSettings()
        {
            OpenSettings(SettingsReturnTarget.Title);
        }

        private void OpenPauseSettings()
        {
            OpenSettings(SettingsReturnTarget.Pause);
        }

        /// <summary>
        /// The target and the HUD state are saved before anything is hidden, because CloseSettings
        /// needs both. The slider values are refreshed before the canvas shows so that it never
        /// displays stale values. Focus moves to the master slider for keyboard and gamepad use.
        /// </summary>
        private void OpenSettings(SettingsReturnTarget returnTarget)
        {
            settingsReturnTarget = returnTarget;
            settingsPreviousHudVisible = hudText.gameObject.activeSelf;
            SetMenuVisible(false);
            SetGenderSelectVisible(false);
            SetPreparationVisible(false);
            if (pauseCanvas != null)
            {
                pauseCanvas.gameObject.SetActive(false);
            }
            hudText.gameObject.SetActive(false);
            RefreshSettingsValues();
            SetSettingsVisible(true);
            uiAudioPlayer.Play(UiAudioCue.Open);
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(masterVolumeSlider.gameObject);
            }
        }

        /// <summary>
        /// Used as the back button's listener. It counts as a normal close and plays the Close cue.
        /// </summary>
        private void CloseSettings()
        {
            CloseSettings(false);
        }

        /// <summary>
        /// settingsReturnTarget is not reset here, so after returning to pause it is still Pause,
        /// which HidePause later relies on.
        /// </summary>
        private void CloseSettings(bool cancelledByEscape)
        {
            SetSettingsVisible(false);
            uiAudioPlayer.Play(cancelledByEscape ? UiAudioCue.Cancel : UiAudioCue.Close);
            if (settingsReturnTarget == SettingsReturnTarget.Pause)
            {
                hudText.gameObject.SetActive(settingsPreviousHudVisible);
                // The selection is cleared and then set, so the pause settings button gets a fresh
                // select event even if it was selected before.
                pauseCanvas.gameObject.SetActive(true);
                if (EventSystem.current != null)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                    EventSystem.current.SetSelectedGameObject(pauseSettingsButton.gameObject);
                }
            }
            else
            {
                // SetMenuVisible(true) brings back only the title, subtitle and primary button.
                // The continue, secondary and quit buttons are turned on separately here.
                SetMenuVisible(true);
                ConfigureContinueButton();
                secondaryButton.gameObject.SetActive(true);
                titleQuitButton.gameObject.SetActive(SupportsQuitButton());
                if (EventSystem.current != null)
                {
                    EventSystem.current.SetSelectedGameObject(primaryButton.gameObject);
                }
            }
        }

        /// <summary>
        /// SetValueWithoutNotify moves the sliders without calling the AudioManager setters or the
        /// text listeners, so the percent texts are written directly.
        /// </summary>
        private void RefreshSettingsValues()
        {
            AudioManager audioManager = AudioManager.Instance;
            masterVolumeSlider.SetValueWithoutNotify(audioManager.MasterVolume);
            bgmVolumeSlider.SetValueWithoutNotify(audioManager.BgmVolume);
            seVolumeSlider.SetValueWithoutNotify(audioManager.SeVolume);
            masterVolumeValueText.text = FormatVolumePercent(audioManager.MasterVolume);
            bgmVolumeValueText.text = FormatVolumePercent(audioManager.BgmVolume);
            seVolumeValueText.text = FormatVolumePercent(audioManager.SeVolume);
        }

        /// <summary>
        /// Any row name other than the two checked ones updates the SE text.
        /// </summary>
        private void UpdateVolumeValueText(string rowName, float value)
        {
            string text = FormatVolumePercent(value);
            if (rowName == "Master Volume")
            {
                masterVolumeValueText.text = text;
            }
            else if (rowName == "BGM Volume")
            {
                bgmVolumeValueText.text = text;
            }
            else
            {
                seVolumeValueText.text = text;
            }
        }

        /// <summary>
        /// Clamps to 0 to 1, scales to percent and rounds. 0.756 gives "76%", 1.2 gives "100%" and
        /// 0.125 gives "12%", because Mathf.RoundToInt rounds an exact half to the even integer.
        /// </summary>
        private static string FormatVolumePercent(float value)
        {
            return string.Format("{0}%", Mathf.RoundToInt(Mathf.Clamp01(value) * 100f));
        }

        private void QuitGame()
        {
            uiAudioPlayer.Play(UiAudioCue.Decide);
            // Application.Quit has no effect in the Unity Editor, so this works only in a built
            // player.
            Application.Quit();
        }

        /// <summary>
        /// Returns a constant true, so ShowTitle and CloseSettings always show the quit button on
        /// the title menu.
        /// </summary>
        private static bool SupportsQuitButton()
        {
            return true;
        }

        /// <summary>
        /// Sorting order 100 puts pause above every other canvas built here. The 78% black
        /// background dims the game behind it.
        /// </summary>
        private void CreatePauseCanvas()
        {
            var canvasGo = new GameObject("PauseCanvas");
            canvasGo.transform.SetParent(transform, false);
            HitboxLayerUtility.ApplyLayer(canvasGo, "UI");
            pauseCanvas = canvasGo.AddComponent<Canvas>();
            pauseCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            pauseCanvas.overrideSorting = true;
            pauseCanvas.sortingLayerName = "UI";
            pauseCanvas.sortingOrder = 100;

            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            canvasGo.AddComponent<GraphicRaycaster>();

            var bgGo = new GameObject("Pause Background");
            bgGo.transform.SetParent(pauseCanvas.transform, false);
            HitboxLayerUtility.ApplyLayer(bgGo, "UI");
            RectTransform bgRt = bgGo.AddComponent<RectTransform>();
            bgRt.anchorMin = Vector2.zero;
            bgRt.anchorMax = Vector2.one;
            bgRt.offsetMin = Vector2.zero;
            bgRt.offsetMax = Vector2.zero;
            Image bgImg = bgGo.AddComponent<Image>();
            bgImg.color = new Color(0f, 0f, 0f, 0.78f);

            TextMeshProUGUI title = CreateText(
                "Pause Title",
                new Vector2(0.5f, 0.66f),
                new Vector2(600f, 90f),
                48,
                TextAnchor.MiddleCenter,
                pauseCanvas.transform);
            title.text = "PAUSE";

            pauseResumeButton = CreateButton("Resume Button", new Vector2(0.5f, 0.51f), new Vector2(320f, 64f), pauseCanvas.transform);
            pauseSettingsButton = CreateButton("Pause Settings Button", new Vector2(0.5f, 0.41f), new Vector2(320f, 64f), pauseCanvas.transform);
            pauseTitleButton = CreateButton("Return To Title Button", new Vector2(0.5f, 0.31f), new Vector2(320f, 64f), pauseCanvas.transform);
            // Resume and return-to-title go through ConfigurePauseButton, which plays the Decide
            // cue. The settings button does not need it because OpenSettings plays the Open cue.
            // The GameManager methods are bound to the instance that exists during Awake.
            ConfigurePauseButton(pauseResumeButton, "ゲームに戻る", GameManager.Instance.ResumeGame);
            ConfigureButton(pauseSettingsButton, "設定", OpenPauseSettings);
            ConfigurePauseButton(pauseTitleButton, "タイトルへ戻る", GameManager.Instance.ReturnToTitleFromPause);
            // Each pause button gets its own feedback component, and all three share the one
            // UiAudioPlayer. The resume button's component is also stored for ShowPause.
            pauseResumeAudioFeedback = pauseResumeButton.gameObject.AddComponent<PauseMenuButtonAudioFeedback>();
            pauseResumeAudioFeedback.Initialize(uiAudioPlayer);
            PauseMenuButtonAudioFeedback settingsFeedback = pauseSettingsButton.gameObject.AddComponent<PauseMenuButtonAudioFeedback>();
            settingsFeedback.Initialize(uiAudioPlayer);
            PauseMenuButtonAudioFeedback titleFeedback = pauseTitleButton.gameObject.AddComponent<PauseMenuButtonAudioFeedback>();
            titleFeedback.Initialize(uiAudioPlayer);

            // Hidden last, after its children are fully set up.
            pauseCanvas.gameObject.SetActive(false);
        }

        /// <summary>
        /// The Decide cue plays before the action runs. The null-conditional call lets the wrapper
        /// accept a null action and only play the sound.
        /// </summary>
        private void ConfigurePauseButton(Button button, string label, UnityEngine.Events.UnityAction action)
        {
            ConfigureButton(button, label, () =>
            {
                uiAudioPlayer.Play(UiAudioCue.Decide);
                action?.Invoke();
            });
        }

        private TextMeshProUGUI CreateText(string name, Vector2 anchor, Vector2 size, int fontSize, TextAnchor alignment)
        {
            return CreateText(name, anchor, size, fontSize, alignment, canvas.transform);
        }

        /// <summary>
        /// The pivot equals the anchor, so each text box grows inward from its anchor point. For
        /// example, the HUD at (0.01, 0.99) hangs down and right from near the top-left corner,
        /// while a 0.5 anchor centres the box.
        /// </summary>
        private TextMeshProUGUI CreateText(string name, Vector2 anchor, Vector2 size, int fontSize, TextAnchor alignment, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            HitboxLayerUtility.ApplyLayer(go, "UI");
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = anchor;
            rect.sizeDelta = size;

            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            text.font = defaultFont;
            text.fontSize = fontSize;
            text.alignment = ConvertAlignment(alignment);
            text.color = Color.white;
            // Text never catches raycasts, so button labels do not block clicks on their buttons.
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.Normal;
            return text;
        }

        /// <summary>
        /// Maps a legacy TextAnchor to TMP alignment. The middle row maps to Left, Center and
        /// Right, which TMP centres vertically. Any value not listed becomes Center.
        /// </summary>
        private static TextAlignmentOptions ConvertAlignment(TextAnchor alignment)
        {
            switch (alignment)
            {
                case TextAnchor.LowerLeft:
                    return TextAlignmentOptions.BottomLeft;
                case TextAnchor.LowerCenter:
                    return TextAlignmentOptions.Bottom;
                case TextAnchor.LowerRight:
                    return TextAlignmentOptions.BottomRight;
                case TextAnchor.MiddleLeft:
                    return TextAlignmentOptions.Left;
                case TextAnchor.MiddleCenter:
                    return TextAlignmentOptions.Center;
                case TextAnchor.MiddleRight:
                    return TextAlignmentOptions.Right;
                case TextAnchor.UpperLeft:
                    return TextAlignmentOptions.TopLeft;
                case TextAnchor.UpperCenter:
                    return TextAlignmentOptions.Top;
                case TextAnchor.UpperRight:
                    return TextAlignmentOptions.TopRight;
                default:
                    return TextAlignmentOptions.Center;
            }
        }

        private Button CreateButton(string name, Vector2 anchor, Vector2 size)
        {
            return CreateButton(name, anchor, size, canvas.transform);
        }

        /// <summary>
        /// Every button gets a background Image, a Button, a UIButtonFeedback component and one
        /// child TMP label named "Label". ConfigureButton and the style code find that label with
        /// GetComponentInChildren.
        /// </summary>
        private Button CreateButton(string name, Vector2 anchor, Vector2 size, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            HitboxLayerUtility.ApplyLayer(go, "UI");
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;

            Image image = go.AddComponent<Image>();
            // This is the same colour as the Default style, so unstyled buttons match styled
            // Default ones.
            image.color = new Color(0.15f, 0.2f, 0.24f, 0.95f);
            Button button = go.AddComponent<Button>();
            go.AddComponent<UIButtonFeedback>();

            // The label has the same size as the button and a centre anchor inside it.
            // ConfigureTitleButtonLayout and ConfigureButtonAt shrink it later for padding.
            CreateText("Label", new Vector2(0.5f, 0.5f), size, 18, TextAnchor.MiddleCenter, go.transform);
            return button;
        }

        /// <summary>
        /// Reuses any EventSystem in the scene or creates one. It adds the Input System UI module
        /// only if that object lacks one, so UI navigation works with the new Input System.
        /// </summary>
        private static void EnsureEventSystem()
        {
            EventSystem eventSystem = Object.FindAnyObjectByType<EventSystem>();
            if (eventSystem == null)
            {
                GameObject eventSystemGo = new GameObject("EventSystem");
                eventSystem = eventSystemGo.AddComponent<EventSystem>();
            }

            if (eventSystem.GetComponent<InputSystemUIInputModule>() == null)
            {
                eventSystem.gameObject.AddComponent<InputSystemUIInputModule>();
            }
        }

        /// <summary>
        /// RemoveAllListeners clears the listeners added with AddListener, which are the only kind
        /// used here, so rebinding replaces the old action instead of stacking a second one. It
        /// also activates the button but leaves the style and interactable flag unchanged.
        /// </summary>
        private void ConfigureButton(Button button, string label, UnityEngine.Events.UnityAction action)
        {
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(action);
            button.GetComponentInChildren<TextMeshProUGUI>().text = label;
            button.gameObject.SetActive(true);
        }

        private void ConfigureContinueButton()
        {
            ConfigureButton(continueButton, "つづきから", RequestContinue);
            ApplyButtonStyle(continueButton, ButtonStyle.Default, true);
        }

        /// <summary>
        /// Without a GameManager it returns silently. With no save data it goes straight to gender
        /// selection. Otherwise it asks before the existing save is overwritten.
        /// </summary>
        private void RequestNewGame()
        {
            GameManager game = GameManager.Instance;
            if (game == null)
            {
                return;
            }

            uiAudioPlayer.Play(UiAudioCue.Decide);
            if (!game.HasAnySaveData)
            {
                game.ShowGenderSelection();
                return;
            }

            ShowNewGameOverwriteConfirmation();
        }

        /// <summary>
        /// Plays the Decide cue only when continuing succeeds. With nothing to continue, it opens
        /// the dialog as a one-button notice, with confirm centred at x 0.5 and cancel hidden.
        /// </summary>
        private void RequestContinue()
        {
            GameManager game = GameManager.Instance;
            if (game == null)
            {
                return;
            }

            if (game.CanContinue)
            {
                uiAudioPlayer.Play(UiAudioCue.Decide);
                game.ContinueGame();
                return;
            }

            titleDialogMessageText.text = "セーブデータがありません。";
            ConfigureButton(titleDialogConfirmButton, "閉じる", CloseMissingSaveNotice);
            ApplyButtonStyle(titleDialogConfirmButton, ButtonStyle.Primary, true);
            SetButtonAnchor(titleDialogConfirmButton, new Vector2(0.5f, 0.42f));
            titleDialogCancelButton.gameObject.SetActive(false);
            SetTitleDialogVisible(true);
            SelectUiObject(titleDialogConfirmButton.gameObject);
        }

        /// <summary>
        /// Puts both dialog buttons back side by side, because the missing-save notice may have
        /// centred the confirm button. Focus starts on the cancel button, so an immediate submit
        /// press does not overwrite the save.
        /// </summary>
        private void ShowNewGameOverwriteConfirmation()
        {
            titleDialogMessageText.text = "現在のセーブデータが上書きされます。\n新しくゲームを開始しますか？";
            ConfigureButton(titleDialogConfirmButton, "はい", ConfirmNewGame);
            ConfigureButton(titleDialogCancelButton, "いいえ", CancelNewGame);
            ApplyButtonStyle(titleDialogConfirmButton, ButtonStyle.Primary, true);
            ApplyButtonStyle(titleDialogCancelButton, ButtonStyle.Default, true);
            SetButtonAnchor(titleDialogConfirmButton, new Vector2(0.43f, 0.42f));
            SetButtonAnchor(titleDialogCancelButton, new Vector2(0.57f, 0.42f));
            SetTitleDialogVisible(true);
            SelectUiObject(titleDialogCancelButton.gameObject);
        }

        /// <summary>
        /// The dialog is hidden before GameManager switches to gender selection, so the shade does
        /// not stay over the next screen.
        /// </summary>
        private void ConfirmNewGame()
        {
            uiAudioPlayer.Play(UiAudioCue.Decide);
            SetTitleDialogVisible(false);
            GameManager.Instance?.ShowGenderSelection();
        }

        /// <summary>
        /// Returns focus to the start button so that keyboard and gamepad navigation continue from
        /// where the player was.
        /// </summary>
        private void CancelNewGame()
        {
            uiAudioPlayer.Play(UiAudioCue.Cancel);
            SetTitleDialogVisible(false);
            SelectUiObject(primaryButton.gameObject);
        }

        /// <summary>
        /// Focus goes back to the continue button that opened the notice.
        /// </summary>
        private void CloseMissingSaveNotice()
        {
            uiAudioPlayer.Play(UiAudioCue.Close);
            SetTitleDialogVisible(false);
            SelectUiObject(continueButton.gameObject);
        }

        /// <summary>
        /// Changes only the anchors. The pivot is at the centre and anchoredPosition is zero, so
        /// the button centres on the new point.
        /// </summary>
        private static void SetButtonAnchor(Button button, Vector2 anchor)
        {
            RectTransform rect = button.GetComponent<RectTransform>();
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
        }

        /// <summary>
        /// Clears the selection before setting it, so the target receives a select event even when
        /// it is already selected.
        /// </summary>
        private static void SelectUiObject(GameObject target)
        {
            if (EventSystem.current == null)
            {
                return;
            }

            EventSystem.current.SetSelectedGameObject(null);
            EventSystem.current.SetSelectedGameObject(target);
        }

        /// <summary>
        /// Not symmetric. true turns on only the title, subtitle and primary button, while false
        /// hides all six menu elements. Callers that need the other three buttons must activate
        /// them themselves.
        /// </summary>
        private void SetMenuVisible(bool visible)
        {
            titleText.gameObject.SetActive(visible);
            subtitleText.gameObject.SetActive(visible);
            primaryButton.gameObject.SetActive(visible);
            if (!visible)
            {
                continueButton.gameObject.SetActive(false);
                secondaryButton.gameObject.SetActive(false);
                titleQuitButton.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// These visibility helpers check for null, so they can be called before their canvas has
        /// been built.
        /// </summary>
        private void SetTitleDialogVisible(bool visible)
        {
            if (titleDialogCanvas != null)
            {
                titleDialogCanvas.gameObject.SetActive(visible);
            }
        }

        private void SetTitleBackgroundVisible(bool visible)
        {
            if (titleBackground != null)
            {
                titleBackground.gameObject.SetActive(visible);
            }
        }

        private void SetGenderSelectVisible(bool visible)
        {
            if (genderSelectCanvas != null)
            {
                genderSelectCanvas.gameObject.SetActive(visible);
            }
        }

        private void SetSettingsVisible(bool visible)
        {
            if (settingsCanvas != null)
            {
                settingsCanvas.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// 42 = 6 tab slots + 34 content slots + 2 fixed slots. Every button starts at the screen
        /// centre with a placeholder size, and ConfigureButtonAt gives each its real position and
        /// size on each refresh.
        /// </summary>
        private void CreatePreparationButtons()
        {
            for (int i = 0; i < 42; i++)
            {
                Button button = CreateButton(
                    $"Preparation Button {i + 1}",
                    new Vector2(0.5f, 0.5f),
                    new Vector2(360f, 34f));
                preparationButtons.Add(button);
            }

            SetPreparationVisible(false);
        }

        /// <summary>
        /// Rebuilds the preparation screen from scratch. All pool buttons are hidden first, and
        /// only the slots configured in this pass become visible again through ConfigureButton.
        /// GameManager.Instance is used without a null check, so it must exist.
        /// </summary>
        private void RefreshPreparation()
        {
            SetPreparationVisible(false);
            GameManager game = GameManager.Instance;

            titleText.gameObject.SetActive(true);
            subtitleText.gameObject.SetActive(true);
            // Moves the shared title and subtitle to the top of the screen as a header. Auto
            // sizing, wrapping and colour are reset because the title layout changes them.
            titleText.rectTransform.anchorMin = new Vector2(0.5f, 0.94f);
            titleText.rectTransform.anchorMax = new Vector2(0.5f, 0.94f);
            titleText.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            titleText.rectTransform.sizeDelta = new Vector2(760f, 42f);
            titleText.fontSize = 28f;
            titleText.enableAutoSizing = false;
            titleText.textWrappingMode = TextWrappingModes.Normal;
            titleText.color = Color.white;
            subtitleText.rectTransform.anchorMin = new Vector2(0.5f, 0.865f);
            subtitleText.rectTransform.anchorMax = new Vector2(0.5f, 0.865f);
            subtitleText.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            subtitleText.rectTransform.sizeDelta = new Vector2(760f, 36f);
            subtitleText.fontSize = 20f;
            subtitleText.enableAutoSizing = false;
            subtitleText.textWrappingMode = TextWrappingModes.Normal;
            subtitleText.color = Color.white;
            titleText.text = UiTextFormatter.FormatStorePreparationTitle(game.CurrentDay);
            subtitleText.text = UiTextFormatter.FormatOwnedTokens(game.Tokens);

            DrawPreparationTabs();

            // Content slots start right after the six tabs. Each Draw method moves this index
            // forward by one per button, and the content of one tab must fit in slots 6 to 39,
            // before the fixed slots.
            int index = PreparationTabCount;
            switch (activePreparationTab)
            {
                case PreparationTab.Weapons:
                    DrawWeaponTab(game, ref index);
                    break;
                case PreparationTab.WeaponUpgrade:
                    DrawWeaponUpgradeTab(game, ref index);
                    break;
                case PreparationTab.Barriers:
                    DrawBarrierTab(game, ref index);
                    break;
                case PreparationTab.Npc:
                    DrawNpcTab(game, ref index);
                    break;
                case PreparationTab.Communication:
                    DrawCommunicationTab(game, ref index);
                    break;
                case PreparationTab.Rush:
                    DrawRushTab(game, ref index);
                    break;
            }

            int startDayIndex = 40;
            int returnTitleIndex = 41;
            // The fixed buttons always use slots 40 and 41 at the bottom. They are configured
            // after the tab content, so those two slots end up as the fixed buttons.
            ConfigureFixedButton(startDayIndex, "次の日を開始", game.StartNextDay, new Vector2(0.38f, 0.06f), true);
            ConfigureFixedButton(returnTitleIndex, "タイトルへ戻る", game.ShowTitle, new Vector2(0.62f, 0.06f), false);
            // Hides the content slots left between the last one this tab used and the fixed slots.
            HideUnusedPreparationButtons(index, startDayIndex);
            // Runs last so that the input lock overrides the interactable flags just set by the
            // styles.
            ApplyPreparationInputState();
        }

        /// <summary>
        /// Can only disable buttons. When input is enabled it returns without touching anything, so
        /// re-enabling depends on RefreshPreparation. Only active buttons are changed.
        /// </summary>
        private void ApplyPreparationInputState()
        {
            if (preparationInputEnabled)
            {
                return;
            }

            foreach (Button button in preparationButtons)
            {
                if (button.gameObject.activeSelf)
                {
                    button.interactable = false;
                }
            }
        }

        private void SetPreparationVisible(bool visible)
        {
            foreach (Button button in preparationButtons)
            {
                button.gameObject.SetActive(visible);
            }
        }

        private void HideUnusedPreparationButtons(int startIndex)
        {
            for (int i = startIndex; i < preparationButtons.Count; i++)
            {
                preparationButtons[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The upper bound is exclusive, so the fixed buttons at and after fixedStartIndex stay
        /// visible.
        /// </summary>
        private void HideUnusedPreparationButtons(int startIndex, int fixedStartIndex)
        {
            for (int i = startIndex; i < fixedStartIndex; i++)
            {
                preparationButtons[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Slot numbers 0 to 5 follow the PreparationTab member order.
        /// </summary>
        private void DrawPreparationTabs()
        {
            ConfigureTabButton(0, PreparationTab.Weapons, "武器");
            ConfigureTabButton(1, PreparationTab.WeaponUpgrade, "武器強化");
            ConfigureTabButton(2, PreparationTab.Barriers, "バリケード");
            ConfigureTabButton(3, PreparationTab.Npc, "NPC");
            ConfigureTabButton(4, PreparationTab.Communication, "通信設備");
            ConfigureTabButton(5, PreparationTab.Rush, "ラッシュ");
        }

        /// <summary>
        /// Spreads the six tabs evenly across the screen width. anchorX = (index + 1) / 7, so slot
        /// 0 sits at about 0.143, slot 3 at 0.571 and slot 5 at about 0.857. The active tab is
        /// labelled "&gt; label &lt;" and uses the Selected style.
        /// </summary>
        private void ConfigureTabButton(int index, PreparationTab tab, string label)
        {
            float anchorX = (index + 1f) / (PreparationTabCount + 1f);
            ConfigureButtonAt(
                index,
                activePreparationTab == tab ? "> " + label + " <" : label,
                () =>
                {
                    // Clicking a tab, including the active one, stores it and rebuilds the whole
                    // screen.
                    activePreparationTab = tab;
                    RefreshPreparation();
                },
                new Vector2(anchorX, 0.755f),
                new Vector2(108f, 34f),
                activePreparationTab == tab ? ButtonStyle.Selected : ButtonStyle.Default);
        }

        /// <summary>
        /// Adds one content button per catalog weapon, in catalog order.
        /// </summary>
        private void DrawWeaponTab(GameManager game, ref int buttonIndex)
        {
            foreach (WeaponData weapon in WeaponCatalog.All)
            {
                ConfigureWeaponButton(game, ref buttonIndex, weapon);
            }
        }

        /// <summary>
        /// The first slot is an inert header with a no-op action that shows the equipped weapon.
        /// Four normal upgrade slots follow, so the special options start at content slot 5, which
        /// is pool index 11. The special section shows only one row when a special is already
        /// chosen or when the normal upgrades are not all maxed.
        /// </summary>
        private void DrawWeaponUpgradeTab(GameManager game, ref int buttonIndex)
        {
            ConfigureContentButton(ref buttonIndex, "装備中: " + WeaponCatalog.Get(game.EquippedWeaponId).DisplayName, () => { }, ButtonStyle.Equipped, false);
            ConfigureUpgradeButton(game, ref buttonIndex, WeaponUpgradeType.Damage);
            ConfigureUpgradeButton(game, ref buttonIndex, WeaponUpgradeType.FireRate);
            ConfigureUpgradeButton(game, ref buttonIndex, WeaponUpgradeType.Capacity);
            ConfigureUpgradeButton(game, ref buttonIndex, WeaponUpgradeType.Reload);
            if (game.SpecialUpgradeUsed)
            {
                ConfigureContentButton(ref buttonIndex, "特殊強化を選択済み: " + GetSelectedSpecialLabel(game), () => { }, ButtonStyle.Selected, false);
                return;
            }
            if (!game.AreAllNormalWeaponUpgradesMaxed(game.EquippedWeaponId))
            {
                ConfigureContentButton(ref buttonIndex, UiTextFormatter.FormatLockedSpecialUpgrade(), () => { }, ButtonStyle.Disabled, false);
                return;
            }

            // Offers every special for the equipped weapon. Each is clickable when tokens cover
            // its cost. Copying the loop variable gives each lambda its own captured value.
            foreach (SpecialUpgradeData special in SpecialUpgradeCatalog.GetForWeapon(game.EquippedWeaponId))
            {
                SpecialUpgradeData capturedSpecial = special;
                bool affordable = game.Tokens >= capturedSpecial.Cost;
                ConfigureContentButton(
                    ref buttonIndex,
                    BuildSpecialButtonLabel(game, capturedSpecial),
                    () => game.TrySelectSpecialUpgrade(capturedSpecial.Id),
                    affordable ? ButtonStyle.Upgrade : ButtonStyle.Disabled,
                    affordable);
            }
        }

        /// <summary>
        /// Two inert info rows come first, then the upgrade button, then three repair tiers. The
        /// level cap of 10 is written directly into this method. Each repair button needs both the
        /// GameManager's CanRepair check for its tier and enough tokens for its cost.
        /// </summary>
        private void DrawBarrierTab(GameManager game, ref int buttonIndex)
        {
            ConfigureContentButton(ref buttonIndex, string.Format("バリケードLv {0} / 最大HP {1}", game.BarrierLevel, game.BarrierMaxHp), () => { }, ButtonStyle.Info, false);
            ConfigureContentButton(ref buttonIndex, game.GetBarrierSummaryText(), () => { }, ButtonStyle.Info, false);
            int upgradeCost = game.NextBarrierUpgradeCost;
            ConfigureContentButton(
                ref buttonIndex,
                game.BarrierLevel >= 10
                    ? "バリケードLv最大"
                    : UiTextFormatter.FormatPricedAction("全バリケードを強化", upgradeCost),
                () => game.TryUpgradeBarrier(),
                game.BarrierLevel < 10 && game.Tokens >= upgradeCost ? ButtonStyle.Upgrade : ButtonStyle.Disabled,
                game.BarrierLevel < 10 && game.Tokens >= upgradeCost);
            bool emergency = game.CanRepairBarriersEmergency();
            bool standard = game.CanRepairBarriersStandard();
            bool full = game.CanRepairBarriersFull();
            ConfigureContentButton(ref buttonIndex, UiTextFormatter.FormatPricedAction("全バリケードを緊急修理（20%）", game.BarrierEmergencyRepairCost), () => game.TryRepairBarriersEmergency(), emergency && game.Tokens >= game.BarrierEmergencyRepairCost ? ButtonStyle.Upgrade : ButtonStyle.Disabled, emergency && game.Tokens >= game.BarrierEmergencyRepairCost);
            ConfigureContentButton(ref buttonIndex, UiTextFormatter.FormatPricedAction("全バリケードを通常修理（50%）", game.BarrierStandardRepairCost), () => game.TryRepairBarriersStandard(), standard && game.Tokens >= game.BarrierStandardRepairCost ? ButtonStyle.Upgrade : ButtonStyle.Disabled, standard && game.Tokens >= game.BarrierStandardRepairCost);
            ConfigureContentButton(ref buttonIndex, UiTextFormatter.FormatPricedAction("全バリケードを完全修理（100%）", game.BarrierFullRepairCost), () => game.TryRepairBarriersFull(), full && game.Tokens >= game.BarrierFullRepairCost ? ButtonStyle.Upgrade : ButtonStyle.Disabled, full && game.Tokens >= game.BarrierFullRepairCost);
        }

        /// <summary>
        /// The header counts the catalog NPCs that can currently take part, out of the whole
        /// catalog, plus the facility levels. Only NPCs the player has encountered get a row.
        /// </summary>
        private void DrawNpcTab(GameManager game, ref int buttonIndex)
        {
            ConfigureContentButton(
                ref buttonIndex,
                string.Format(
                    "NPC稼働中: {0}/{1} / 施設 {2}",
                    GetActiveNpcCount(game),
                    NpcCatalog.All.Count,
                    BuildNpcFacilitySummary(game)),
                () => { },
                ButtonStyle.Info,
                false);
            foreach (NpcData npc in NpcCatalog.All)
            {
                NpcData capturedNpc = npc;
                if (!game.HasNpcEncountered(capturedNpc.Id))
                {
                    continue;
                }

                bool isCurrentlyActive = game.CanNpcParticipate(capturedNpc.Id);
                // Buying is allowed only for a joined NPC that has no dedicated weapon yet and
                // only when tokens cover the fixed price.
                bool canPurchaseWeapon = game.IsNpcJoined(capturedNpc.Id)
                    && !game.HasNpcWeapon(capturedNpc.Id)
                    && game.Tokens >= NpcCatalog.DedicatedWeaponCost;
                // An active NPC shows the Owned colour but is not clickable, because the click is
                // enabled only by canPurchaseWeapon.
                var npcWeaponStyle = isCurrentlyActive
                    ? ButtonStyle.Owned
                    : canPurchaseWeapon
                        ? ButtonStyle.Upgrade
                        : ButtonStyle.Disabled;
                ConfigureContentButton(
                    ref buttonIndex,
                    BuildNpcButtonLabel(game, capturedNpc),
                    () => game.TryPurchaseNpcWeapon(capturedNpc.Id),
                    npcWeaponStyle,
                    canPurchaseWeapon);
            }

            // The four facility buttons always follow the NPC rows in this fixed order.
            ConfigureNpcFacilityButton(game, ref buttonIndex, NpcFacilityType.ShootingRange);
            ConfigureNpcFacilityButton(game, ref buttonIndex, NpcFacilityType.MaintenanceBench);
            ConfigureNpcFacilityButton(game, ref buttonIndex, NpcFacilityType.CustomWorkshop);
            ConfigureNpcFacilityButton(game, ref buttonIndex, NpcFacilityType.TrainingRoom);
        }

        /// <summary>
        /// nextLevel is capped at MaxLevel, so the catalog lookups below never ask for a level past
        /// the last one. For example, at level 2 of 5 it is 3, and at level 5 it stays 5 while
        /// canUpgrade is false.
        /// </summary>
        private void DrawCommunicationTab(GameManager game, ref int buttonIndex)
        {
            int nextLevel = Mathf.Min(game.CommunicationLevel + 1, CommunicationCatalog.MaxLevel);
            // The multiplier is shown with one decimal, so 1.25 appears as x1.3.
            ConfigureContentButton(ref buttonIndex, string.Format("現在Lv{0} x{1:0.0}", game.CommunicationLevel, game.Communication.EnemyMultiplier), () => { }, ButtonStyle.Info, false);
            ConfigureContentButton(
                ref buttonIndex,
                game.CommunicationLevel >= CommunicationCatalog.MaxLevel
                    ? "次: 最大"
                    : string.Format(
                        "{0} x{1:0.0}",
                        UiTextFormatter.FormatNextLevel(nextLevel),
                        CommunicationCatalog.Get(nextLevel).EnemyMultiplier),
                () => { },
                ButtonStyle.Info,
                false);
            int upgradeCost = CommunicationCatalog.GetUpgradeCost(nextLevel);
            bool canUpgrade = game.CommunicationLevel < CommunicationCatalog.MaxLevel && game.Tokens >= upgradeCost;
            ConfigureContentButton(ref buttonIndex, BuildCommunicationButtonLabel(game), () => game.TryUpgradeCommunication(), canUpgrade ? ButtonStyle.Upgrade : ButtonStyle.Disabled, canUpgrade);
        }

        /// <summary>
        /// Every rush option stays clickable. The chosen one is shown with the Selected style and a
        /// suffix.
        /// </summary>
        private void DrawRushTab(GameManager game, ref int buttonIndex)
        {
            foreach (RushData rush in RushCatalog.All)
            {
                RushData capturedRush = rush;
                ConfigureContentButton(ref buttonIndex, BuildRushButtonLabel(game, capturedRush), () => game.TrySelectRush(capturedRush.Id), game.SelectedRushId == capturedRush.Id ? ButtonStyle.Selected : ButtonStyle.Default, true);
            }
        }

        /// <summary>
        /// Lays out content in two columns filled left to right, then downward. x is 0.5 minus or
        /// plus 0.21, which gives 0.29 or 0.71, and y = 0.64 - row * 0.085. For example, pool index
        /// 9 gives content index 3, which is column 1 and row 1, placed at (0.71, 0.555). The index
        /// is advanced by ref so that calls can be chained.
        /// </summary>
        private void ConfigureContentButton(ref int index, string label, UnityEngine.Events.UnityAction action, ButtonStyle style = ButtonStyle.Default, bool interactable = true)
        {
            const int columnCount = 2;
            const float columnSpacing = 0.42f;
            const float firstRowY = 0.64f;
            const float rowSpacing = 0.085f;
            int contentIndex = index - PreparationTabCount;
            int column = contentIndex % columnCount;
            int row = contentIndex / columnCount;
            float contentCenter = 0.5f + (column == 0 ? -columnSpacing / 2f : columnSpacing / 2f);
            float anchorY = firstRowY - row * rowSpacing;
            ConfigureButtonAt(index, label, action, new Vector2(contentCenter, anchorY), new Vector2(310f, 44f), style, interactable);
            index++;
        }

        /// <summary>
        /// The primary fixed button is 220 by 52 with the Primary style. The other is 180 by 44
        /// with the Default style. Both are created clickable, and the input lock may turn them off
        /// afterwards.
        /// </summary>
        private void ConfigureFixedButton(int index, string label, UnityEngine.Events.UnityAction action, Vector2 anchor, bool primary)
        {
            ConfigureButtonAt(
                index,
                label,
                action,
                anchor,
                new Vector2(primary ? 220f : 180f, primary ? 52f : 44f),
                primary ? ButtonStyle.Primary : ButtonStyle.Default);
        }

        /// <summary>
        /// Places a pooled button, rebinds and styles it, and then fits its label. Auto sizing from
        /// 11 to 16 points inside the button size minus 12 by 4 keeps long shop labels inside the
        /// box.
        /// </summary>
        private void ConfigureButtonAt(
            int index,
            string label,
            UnityEngine.Events.UnityAction action,
            Vector2 anchor,
            Vector2 size,
            ButtonStyle style = ButtonStyle.Default,
            bool interactable = true)
        {
            Button button = preparationButtons[index];
            RectTransform rect = button.GetComponent<RectTransform>();
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;
            ConfigureButton(button, label, action);
            ApplyButtonStyle(button, style, interactable);
            TextMeshProUGUI labelText = button.GetComponentInChildren<TextMeshProUGUI>();
            labelText.fontSize = 17f;
            labelText.enableAutoSizing = true;
            labelText.fontSizeMin = 11f;
            labelText.fontSizeMax = 16f;
            labelText.rectTransform.sizeDelta = size - new Vector2(12f, 4f);
        }

        /// <summary>
        /// The Image is set to white and the style colour goes into the ColorBlock, so the
        /// ColorTint transition supplies the visible colour for each state. The selected colour
        /// equals the highlighted colour, so keyboard and gamepad focus looks the same as mouse
        /// hover.
        /// </summary>
        private void ApplyButtonStyle(Button button, ButtonStyle style, bool interactable)
        {
            button.interactable = interactable;
            Image image = button.GetComponent<Image>();
            TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>();

            Color enabledColor = GetStyleColor(style);
            // Primary lightens 28% toward white and the other styles 18%. For Primary (0.18, 0.46,
            // 0.62) that gives about (0.41, 0.61, 0.73). The pressed colour darkens the base by
            // 18% toward black.
            Color highlighted = Color.Lerp(enabledColor, Color.white, style == ButtonStyle.Primary ? 0.28f : 0.18f);
            Color pressed = Color.Lerp(enabledColor, Color.black, 0.18f);
            Color disabled = new Color(0.11f, 0.12f, 0.13f, 0.78f);

            image.color = Color.white;
            // A non-interactable button gets a grey label whatever its style, so a disabled
            // Upgrade button still reads as unavailable.
            label.color = interactable ? GetTextColor(style) : new Color(0.55f, 0.58f, 0.6f);

            ColorBlock colors = button.colors;
            colors.normalColor = enabledColor;
            colors.highlightedColor = highlighted;
            colors.selectedColor = highlighted;
            colors.pressedColor = pressed;
            colors.disabledColor = disabled;
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            button.transition = Selectable.Transition.ColorTint;
        }

        /// <summary>
        /// The Disabled entry equals the disabled tint in ApplyButtonStyle, and the default entry
        /// equals the colour CreateButton starts with.
        /// </summary>
        private static Color GetStyleColor(ButtonStyle style)
        {
            switch (style)
            {
                case ButtonStyle.Primary:
                    return new Color(0.18f, 0.46f, 0.62f, 0.98f);
                case ButtonStyle.Selected:
                    return new Color(0.22f, 0.48f, 0.68f, 0.98f);
                case ButtonStyle.Owned:
                    return new Color(0.18f, 0.36f, 0.24f, 0.96f);
                case ButtonStyle.Equipped:
                    return new Color(0.16f, 0.34f, 0.56f, 0.98f);
                case ButtonStyle.Upgrade:
                    return new Color(0.25f, 0.29f, 0.22f, 0.96f);
                case ButtonStyle.Info:
                    return new Color(0.12f, 0.16f, 0.18f, 0.86f);
                case ButtonStyle.Disabled:
                    return new Color(0.11f, 0.12f, 0.13f, 0.78f);
                default:
                    return new Color(0.15f, 0.2f, 0.24f, 0.95f);
            }
        }

        private static Color GetTextColor(ButtonStyle style)
        {
            switch (style)
            {
                case ButtonStyle.Owned:
                    return new Color(0.76f, 1f, 0.8f);
                case ButtonStyle.Selected:
                case ButtonStyle.Equipped:
                    return new Color(0.82f, 0.94f, 1f);
                case ButtonStyle.Upgrade:
                    return new Color(1f, 0.95f, 0.72f);
                default:
                    return Color.white;
            }
        }

        /// <summary>
        /// The style is chosen in this order: equipped, then owned, then affordable (Upgrade), else
        /// Disabled. The button is clickable when the weapon is owned or affordable, so the
        /// equipped weapon's button can also be clicked.
        /// </summary>
        private void ConfigureWeaponButton(GameManager game, ref int buttonIndex, WeaponData weapon)
        {
            bool isEquipped = game.EquippedWeaponId == weapon.Id;
            bool isOwned = game.IsWeaponOwned(weapon.Id);
            bool canAfford = game.Tokens >= weapon.Price;
            ButtonStyle style = isEquipped ? ButtonStyle.Equipped : isOwned ? ButtonStyle.Owned : (canAfford ? ButtonStyle.Upgrade : ButtonStyle.Disabled);
            string label = BuildWeaponButtonLabel(game, weapon);
            if (isOwned && !isEquipped)
            {
                label += " / 所持済み";
            }

            ConfigureContentButton(
                ref buttonIndex,
                label,
                () => game.TryBuyOrEquipWeapon(weapon.Id),
                style,
                isOwned || canAfford);
        }

        /// <summary>
        /// The cost comes from the local NextWeaponUpgradeCost table, not from GameManager. The
        /// button is clickable only below WeaponUpgradeMaxLevel with enough tokens.
        /// </summary>
        private void ConfigureUpgradeButton(GameManager game, ref int buttonIndex, WeaponUpgradeType upgradeType)
        {
            int currentLevel = game.GetWeaponUpgradeLevel(game.EquippedWeaponId, upgradeType);
            int upgradeCost = NextWeaponUpgradeCost(currentLevel);
            bool canUpgrade = currentLevel < GameManager.WeaponUpgradeMaxLevel && game.Tokens >= upgradeCost;
            ConfigureContentButton(
                ref buttonIndex,
                BuildUpgradeButtonLabel(game, upgradeType),
                () => game.TryUpgradeWeapon(game.EquippedWeaponId, upgradeType),
                canUpgrade ? ButtonStyle.Upgrade : ButtonStyle.Disabled,
                canUpgrade);
        }

        /// <summary>
        /// Uses the same cost table as weapon upgrades, with a facility cap of 5 written directly
        /// into this method.
        /// </summary>
        private void ConfigureNpcFacilityButton(GameManager game, ref int buttonIndex, NpcFacilityType facilityType)
        {
            int currentLevel = game.GetNpcFacilityLevel(facilityType);
            int upgradeCost = NextWeaponUpgradeCost(currentLevel);
            bool canUpgrade = currentLevel < 5 && game.Tokens >= upgradeCost;
            ConfigureContentButton(
                ref buttonIndex,
                BuildNpcFacilityButtonLabel(game, facilityType),
                () => game.TryUpgradeNpcFacility(facilityType),
                canUpgrade ? ButtonStyle.Upgrade : ButtonStyle.Disabled,
                canUpgrade);
        }

        /// <summary>
        /// The cost doubles from 100 for each level. Current level 0 costs 100, 2 costs 400 and 4
        /// costs 1600. Level 5 or higher, or a negative level, returns 0. The callers' level checks
        /// keep that 0 from making a button clickable.
        /// </summary>
        private static int NextWeaponUpgradeCost(int currentLevel)
        {
            switch (currentLevel + 1)
            {
                case 1:
                    return 100;
                case 2:
                    return 200;
                case 3:
                    return 400;
                case 4:
                    return 800;
                case 5:
                    return 1600;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// The checks run in the order equipped, owned, for sale, so an equipped weapon never shows
        /// a price.
        /// </summary>
        private static string BuildWeaponButtonLabel(GameManager game, WeaponData weapon)
        {
            if (game.EquippedWeaponId == weapon.Id)
            {
                return weapon.DisplayName + " 装備中";
            }

            if (game.IsWeaponOwned(weapon.Id))
            {
                return weapon.DisplayName + "を装備する";
            }

            return UiTextFormatter.FormatPricedAction(weapon.DisplayName + "を購入", weapon.Price);
        }

        /// <summary>
        /// Below the maximum, the label shows the next level and its cost. For example, current
        /// level 2 shows Lv3 at 400. At the maximum it shows the cap instead.
        /// </summary>
        private static string BuildUpgradeButtonLabel(GameManager game, WeaponUpgradeType upgradeType)
        {
            int currentLevel = game.GetWeaponUpgradeLevel(game.EquippedWeaponId, upgradeType);
            string name = GetUpgradeDisplayName(game.EquippedWeaponId, upgradeType);
            if (currentLevel >= GameManager.WeaponUpgradeMaxLevel)
            {
                return string.Format("{0} 最大Lv{1}", name, GameManager.WeaponUpgradeMaxLevel);
            }

            return UiTextFormatter.FormatPricedAction(string.Format("{0} Lv{1}", name, currentLevel + 1), NextWeaponUpgradeCost(currentLevel));
        }

        /// <summary>
        /// When a description is present it goes on a second line under the priced label.
        /// </summary>
        private static string BuildSpecialButtonLabel(GameManager game, SpecialUpgradeData special)
        {
            if (game.SpecialUpgradeUsed)
            {
                SpecialUpgradeData currentSpecial = SpecialUpgradeCatalog.Get(game.SelectedSpecialUpgradeId);
                return currentSpecial != null && currentSpecial.Id == special.Id
                    ? special.DisplayName + " 選択中"
                    : "特殊強化は選択済みです";
            }

            string label = UiTextFormatter.FormatPricedAction(special.DisplayName + "を選択", special.Cost);
            return string.IsNullOrEmpty(special.Description)
                ? label
                : label + "\n" + special.Description;
        }

        private static string BuildRushButtonLabel(GameManager game, RushData rush)
        {
            string selected = game.SelectedRushId == rush.Id ? " 選択中" : string.Empty;
            return UiTextFormatter.FormatRush(rush.DisplayName, rush.EnemyMultiplier, rush.ClearBonusTokens) + selected;
        }

        /// <summary>
        /// At the maximum level it shows the current multiplier. Otherwise it shows the UpgradeCost
        /// stored on the next level's catalog entry.
        /// </summary>
        private static string BuildCommunicationButtonLabel(GameManager game)
        {
            if (game.CommunicationLevel >= CommunicationCatalog.MaxLevel)
            {
                return string.Format(
                    "{0} x{1:0.0}",
                    UiTextFormatter.FormatMaxLevel("通信設備", game.CommunicationLevel),
                    game.Communication.EnemyMultiplier);
            }

            CommunicationData nextConfig = CommunicationCatalog.Get(game.CommunicationLevel + 1);
            return UiTextFormatter.FormatPricedAction("通信設備を強化", nextConfig.UpgradeCost);
        }

        /// <summary>
        /// Checks three states in order: able to take part, not yet joined, and joined without a
        /// weapon. Only the last shows the price and whether the current tokens cover it.
        /// </summary>
        private static string BuildNpcButtonLabel(GameManager game, NpcData npc)
        {
            string weaponName = WeaponCatalog.Get(npc.WeaponId).DisplayName;
            if (game.CanNpcParticipate(npc.Id))
            {
                return npc.DisplayName + " 稼働中\nNPC専用武器：" + weaponName;
            }

            if (!game.IsNpcJoined(npc.Id))
            {
                return npc.DisplayName + " 遭遇済み";
            }

            string purchaseState = game.Tokens >= NpcCatalog.DedicatedWeaponCost
                ? "購入可能"
                : "資金不足";
            return npc.DisplayName + " 武器未支給\nNPC専用武器：" + weaponName
                + " - " + UiTextFormatter.FormatTokens(NpcCatalog.DedicatedWeaponCost) + "（" + purchaseState + "）";
        }

        /// <summary>
        /// Counts the catalog NPCs for which CanNpcParticipate is true. It gives the numerator of
        /// the NPC tab header.
        /// </summary>
        private static int GetActiveNpcCount(GameManager game)
        {
            int count = 0;
            foreach (NpcData npc in NpcCatalog.All)
            {
                if (game.CanNpcParticipate(npc.Id))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Unlike the other shop labels, this one prints the cost as a bare number. For example,
        /// level 3 shows "name Lv4 - 800" and level 5 shows the cap.
        /// </summary>
        private static string BuildNpcFacilityButtonLabel(GameManager game, NpcFacilityType facilityType)
        {
            int currentLevel = game.GetNpcFacilityLevel(facilityType);
            string name = GetNpcFacilityName(facilityType);
            if (currentLevel >= 5)
            {
                return name + " 最大Lv5";
            }

            return string.Format("{0} Lv{1} - {2}", name, currentLevel + 1, NextWeaponUpgradeCost(currentLevel));
        }

        /// <summary>
        /// Joins the four facility levels in a fixed order, each after its letter prefix, for
        /// example "D2 F0 C1 R5".
        /// </summary>
        private static string BuildNpcFacilitySummary(GameManager game)
        {
            return string.Format("D{0} ", game.GetNpcFacilityLevel(NpcFacilityType.ShootingRange))
                + string.Format("F{0} ", game.GetNpcFacilityLevel(NpcFacilityType.MaintenanceBench))
                + string.Format("C{0} ", game.GetNpcFacilityLevel(NpcFacilityType.CustomWorkshop))
                + string.Format("R{0}", game.GetNpcFacilityLevel(NpcFacilityType.TrainingRoom));
        }

        private static string GetNpcFacilityName(NpcFacilityType facilityType)
        {
            switch (facilityType)
            {
                case NpcFacilityType.ShootingRange:
                    return "NPC威力";
                case NpcFacilityType.MaintenanceBench:
                    return "NPC連射速度";
                case NpcFacilityType.CustomWorkshop:
                    return "NPC装弾数";
                case NpcFacilityType.TrainingRoom:
                    return "NPCリロード速度";
                default:
                    return "NPC施設";
            }
        }

        /// <summary>
        /// Shows 未選択 when the catalog has no entry for the stored special id.
        /// </summary>
        private static string GetSelectedSpecialLabel(GameManager game)
        {
            SpecialUpgradeData special = SpecialUpgradeCatalog.Get(game.SelectedSpecialUpgradeId);
            return special == null ? "未選択" : special.DisplayName;
        }

        /// <summary>
        /// The Capacity label depends on the weapon: the weapon ids are compared as exact strings,
        /// and any other weapon falls back to the plain 装弾数 label.
        /// </summary>
        private static string GetUpgradeDisplayName(string weaponId, WeaponUpgradeType upgradeType)
        {
            switch (upgradeType)
            {
                case WeaponUpgradeType.Damage:
                    return "威力";
                case WeaponUpgradeType.FireRate:
                    return "連射速度";
                case WeaponUpgradeType.Capacity:
                    if (weaponId == "revolver" || weaponId == "contender")
                    {
                        return "貫通力";
                    }
                    if (weaponId == "sniper")
                    {
                        return "装弾数・貫通力";
                    }
                    return "装弾数";
                case WeaponUpgradeType.Reload:
                    return "リロード速度";
                default:
                    return "強化";
            }
        }

        /// <summary>
        /// Writes three lines: day, HP and token balance. With no player, the HP line shows a dash.
        /// GameManager.Instance is read without a null check. Update checks it first, but
        /// ShowBattle calls this directly.
        /// </summary>
        private void UpdateBattleHud()
        {
            GameManager game = GameManager.Instance;
            PlayerController player = game.Player;
            string hpText = player != null
                ? UiTextFormatter.FormatHp("HP", player.CurrentHp, player.MaxHp)
                : "HP：-";
            hudText.text = UiTextFormatter.FormatDayLabel(game.CurrentDay) + "\n" + hpText + "\n" + UiTextFormatter.FormatTokenBalance(game.Tokens);
        }
    }
}
