// Stand-in for the Unity engine (time, logging, application, coroutines, attributes, scenes): written
// from what the game calls; not Unity's source.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Warning,
        Log,
        Exception
    }

    public static class Time
    {
        public static float timeScale { get; set; } = 1f;

        public static float deltaTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static float time { get; private set; }

        public static float unscaledTime { get; private set; }

        public static int frameCount { get; private set; }

        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void Advance(float unscaledStep)
        {
            frameCount++;
            unscaledDeltaTime = unscaledStep;
            // deltaTime is not capped here, unlike Unity, which limits it by
            // Time.maximumDeltaTime.
            deltaTime = unscaledStep * timeScale;
            unscaledTime += unscaledStep;
            time += deltaTime;
        }

        internal static void ResetState()
        {
            timeScale = 1f;
            deltaTime = unscaledDeltaTime = time = unscaledTime = 0f;
            frameCount = 0;
            fixedDeltaTime = 0.02f;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Application.Report(LogType.Log, message);
        }

        public static void Log(object message, Object context)
        {
            // The context object is dropped.
            Application.Report(LogType.Log, message);
        }

        public static void LogWarning(object message)
        {
            Application.Report(LogType.Warning, message);
        }

        public static void LogWarning(object message, Object context)
        {
            Application.Report(LogType.Warning, message);
        }

        public static void LogError(object message)
        {
            Application.Report(LogType.Error, message);
        }

        /// <summary>
        /// Internal in this stub; Unity's Debug.LogException is public.
        /// </summary>
        internal static void LogException(Exception exception)
        {
            Application.Report(LogType.Exception, exception);
        }
    }

    public static class Application
    {
        /// <summary>The environment variable that chooses the persistentDataPath folder.</summary>
        public const string DataPathVariable = "ZOMBIE_DEFENSE_DATA";

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static bool isPlaying => true;

        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(DataPathVariable);
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZombieDefense");
                }

                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static void Quit()
        {
            EngineLoop.QuitRequested = true;
        }

        internal static void Report(LogType type, object message)
        {
            // The stack trace passed to listeners is always empty here, unlike Unity, which
            // supplies one.
            logMessageReceived?.Invoke(message?.ToString() ?? "Null", string.Empty, type);
        }
    }

    /// <summary>A running coroutine: a stack of enumerators and what the top one waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waitingFor;
        private float resumeTime;
        private int lastFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            stack.Push(routine);
        }

        internal MonoBehaviour Owner { get; }

        internal bool IsDone { get; private set; }

        internal void Stop()
        {
            IsDone = true;
        }

        internal void Tick()
        {
            if (IsDone || lastFrame == Time.frameCount)
            {
                return;
            }

            lastFrame = Time.frameCount;
            // A coroutine also ends here when its owner is merely disabled; Unity keeps coroutines
            // running on a disabled MonoBehaviour and stops them only when its object is
            // deactivated or destroyed.
            if (!Owner || !Owner.isActiveAndEnabled)
            {
                IsDone = true;
                return;
            }

            if (!ReadyToResume())
            {
                return;
            }

            while (stack.Count > 0 && !IsDone)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    // As in the player: the exception is logged and only this coroutine ends.
                    Debug.LogException(exception);
                    IsDone = true;
                    return;
                }

                if (!moved)
                {
                    stack.Pop();
                    continue;
                }

                if (IsDone)
                {
                    return;
                }

                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }

                Wait(current);
                return;
            }

            IsDone = true;
        }

        private void Wait(object instruction)
        {
            // WaitForFixedUpdate, like null or any other unknown instruction, holds the coroutine
            // only until the next frame's tick, whereas Unity resumes it after the next fixed
            // physics step.
            waitingFor = instruction;
            if (instruction is WaitForSeconds seconds)
            {
                resumeTime = Time.time + seconds.Seconds;
            }
        }

        /// <summary>WaitForSeconds counts scaled time, so a pause freezes it; a Coroutine waits for its end.</summary>
        private bool ReadyToResume()
        {
            bool waiting = (waitingFor is WaitForSeconds && Time.time < resumeTime) || (waitingFor is Coroutine other && !other.IsDone);
            if (!waiting)
            {
                waitingFor = null;
            }

            return !waiting;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }

        internal float Seconds { get; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class)]
    public sealed class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : Attribute
    {
        public MinAttribute(float min)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TextAreaAttribute : Attribute
    {
        public TextAreaAttribute(int minLines, int maxLines)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute
    {
        public ContextMenu(string itemName)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }

        public string menuName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }

        public Type m_Type0 { get; }

        public Type m_Type1 { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad,
        BeforeSceneLoad,
        SubsystemRegistration = 4
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
            this.loadType = loadType;
        }

        public RuntimeInitializeLoadType loadType { get; }
    }
}

namespace UnityEngine.SceneManagement
{
    using System;

    public enum LoadSceneMode
    {
        Single
    }

    /// <summary>A scene, known here by its name only.</summary>
    public struct Scene
    {
        internal Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }

    }

    public static class SceneManager
    {
        private static Scene activeScene;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene()
        {
            return activeScene;
        }

        /// <summary>The load takes effect at the end of the frame.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // The mode is ignored; LoadSceneMode here has Single only, while Unity also offers
            // Additive.
            EngineLoop.RequestSceneLoad(sceneName);
        }

        internal static void Activate(string sceneName)
        {
            activeScene = new Scene(sceneName);
            sceneLoaded?.Invoke(activeScene, LoadSceneMode.Single);
        }

        internal static void ResetState()
        {
            activeScene = default;
            sceneLoaded = null;
        }
    }
}
