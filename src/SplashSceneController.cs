/*
 * Runs the splash screen in code. After the first scene loads, a controller is created if the
 * splash scene is active and none exists yet. It builds an overlay canvas with a dark background
 * and a centred logo, fades the logo in, holds it, fades it out, then loads the title scene. All
 * timing uses unscaled delta time, so the sequence runs the same whatever time scale the game was
 * last set to.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ZombieDefense
{
    public sealed class SplashSceneController : MonoBehaviour
    {
        private const string SplashSceneName = "SplashScene";
        private const string TitleSceneName = "TitleScene";
        private const string LogoResourcePath = "ils/dalvalio";
        private const float FadeDuration = 0.5f;
        private const float HoldDuration = 1f;

        /// <summary>
        /// AfterSceneLoad runs once after the first scene loads. The name check and the instance
        /// check stop it from adding a second controller, for example when one is already placed in
        /// the scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void CreateForSplashScene()
        {
            if (SceneManager.GetActiveScene().name != SplashSceneName
                || FindAnyObjectByType<SplashSceneController>() != null)
            {
                return;
            }

            var controllerObject = new GameObject("SplashSceneController");
            controllerObject.AddComponent<SplashSceneController>();
        }

        /// <summary>
        /// Unity runs this Start as a coroutine. The whole run takes about 0.5 + 1 + 0.5 = 2
        /// seconds, plus the skipped first frame, before the single-mode load replaces this scene
        /// and its generated UI.
        /// </summary>
        private IEnumerator Start()
        {
            // 直前が一時停止中でもスプラッシュが確実に描画/計算されるように戻す。
            Time.timeScale = 1f;

            CanvasGroup logoGroup = CreateSplashUi();

            // カメラ・Canvasの初期化を待ち、最初から描画される状態でフェードを開始する。
            yield return null;

            yield return FadeLogo(logoGroup, 0f, 1f, FadeDuration);
            yield return WaitUnscaled(HoldDuration);
            yield return FadeLogo(logoGroup, 1f, 0f, FadeDuration);

            SceneManager.LoadScene(TitleSceneName, LoadSceneMode.Single);
        }

        private static CanvasGroup CreateSplashUi()
        {
            // プレートの解像度352x480に合わせ、画面中央へ1:1相当の拡大率で表示する。
            var canvasObject = new GameObject("SplashCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            var canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.pixelPerfect = true;
            // short.MaxValue is the highest sorting order, so this overlay draws above other
            // overlay canvases with lower orders.
            canvas.sortingOrder = short.MaxValue;

            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // With 0.5 the scale factor blends the width and height ratios against 1920x1080; a
            // 3840x2160 screen gives a ratio of 2 on both, so UI scales by 2.
            scaler.matchWidthOrHeight = 0.5f;

            var background = new GameObject("Background", typeof(RectTransform), typeof(Image));
            background.transform.SetParent(canvasObject.transform, false);
            StretchToParent(background.GetComponent<RectTransform>());

            Image backgroundImage = background.GetComponent<Image>();
            backgroundImage.color = new Color(0.006f, 0.009f, 0.016f, 1f);
            backgroundImage.raycastTarget = false;

            var logoObject = new GameObject("DalvalioGamesLogo", typeof(RectTransform), typeof(CanvasGroup), typeof(Image));
            logoObject.transform.SetParent(canvasObject.transform, false);
            RectTransform logoRect = logoObject.GetComponent<RectTransform>();
            logoRect.anchorMin = new Vector2(0.5f, 0.5f);
            logoRect.anchorMax = new Vector2(0.5f, 0.5f);
            logoRect.pivot = new Vector2(0.5f, 0.5f);
            logoRect.anchoredPosition = Vector2.zero;
            logoRect.sizeDelta = new Vector2(352f, 480f);

            Image logoImage = logoObject.GetComponent<Image>();
            // プレートは1ページ分のスプライトに切り出されているため、最初のスプライトを表示する。
            Sprite[] plateSprites = Resources.LoadAll<Sprite>(LogoResourcePath);
            // If no sprites load from the path, the image keeps no sprite and draws as a plain
            // white rectangle. A warning is logged and the fades still run.
            if (plateSprites.Length > 0)
                logoImage.sprite = plateSprites[0];
            else
                Debug.LogWarning($"Splash logo was not found at Resources/{LogoResourcePath}.");
            logoImage.color = Color.white;
            logoImage.preserveAspect = true;
            logoImage.raycastTarget = false;

            CanvasGroup logoGroup = logoObject.GetComponent<CanvasGroup>();
            logoGroup.alpha = 0f;
            logoGroup.interactable = false;
            logoGroup.blocksRaycasts = false;
            return logoGroup;
        }

        /// <summary>
        /// Sets the start alpha before the first frame. Progress is clamped to 1, and the final
        /// assignment lands exactly on the end value even with a zero duration. Example: duration
        /// 0.5 with 0.2 s frames gives alpha 0.4, 0.8, then 1.
        /// </summary>
        private static IEnumerator FadeLogo(CanvasGroup logoGroup, float from, float to, float duration)
        {
            float elapsed = 0f;
            logoGroup.alpha = from;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                logoGroup.alpha = Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration));
                yield return null;
            }

            logoGroup.alpha = to;
        }

        /// <summary>
        /// Accumulates unscaled time frame by frame and ends on the first frame where the total
        /// reaches duration, so it can run up to one frame over.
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

        /// <summary>
        /// Zero offsets with full anchors make the rect fill its parent at any screen size.
        /// </summary>
        private static void StretchToParent(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
