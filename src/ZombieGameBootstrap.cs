/*
 * Creates one persistent GameManager when the game starts. When play starts in the splash scene,
 * creation waits until the title scene loads.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZombieDefense
{
    public static class ZombieGameBootstrap
    {
        private const string SplashSceneName = "SplashScene";
        private const string TitleSceneName = "TitleScene";

        /// <summary>
        /// Runs before any scene loads and removes a handler that may still be attached to the
        /// static sceneLoaded event from an earlier play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            SceneManager.sceneLoaded -= HandleStartupSceneLoaded;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void CreateRuntimeGame()
        {
            if (SceneManager.GetActiveScene().name == SplashSceneName)
            {
                // Removing before adding keeps the handler attached at most once.
                SceneManager.sceneLoaded -= HandleStartupSceneLoaded;
                SceneManager.sceneLoaded += HandleStartupSceneLoaded;
                return;
            }

            CreateRuntimeGameForActiveScene();
        }

        private static void HandleStartupSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != TitleSceneName)
            {
                return;
            }

            // Detaches when the title scene loads, so this path creates the game only once.
            SceneManager.sceneLoaded -= HandleStartupSceneLoaded;
            CreateRuntimeGameForActiveScene();
        }

        private static void CreateRuntimeGameForActiveScene()
        {
            // Collision setup runs on every call, but a GameManager is added only when none exists
            // yet. DontDestroyOnLoad keeps it alive across scene changes.
            HitboxLayerUtility.ConfigureCollisionMatrix();

            if (Object.FindAnyObjectByType<GameManager>() != null)
            {
                return;
            }

            GameObject runtime = new GameObject("ZombieDefense_Runtime");
            Object.DontDestroyOnLoad(runtime);
            runtime.AddComponent<GameManager>();
        }
    }
}
