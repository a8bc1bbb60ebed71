// Stand-in for the Unity engine (the player's start-up and frame loop): written from what the game
// calls; not Unity's source. A host or a test boots the first scene and steps frames through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>The part of the Unity player that starts the game and runs its frames.</summary>
    public static class EngineLoop
    {
        private const BindingFlags MessageFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static readonly Dictionary<Type, int> OrderCache = new Dictionary<Type, int>();
        private static readonly Dictionary<(Type, string), MethodInfo> MessageCache = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<GameObject> GameObjects = new List<GameObject>();
        private static readonly HashSet<Component> Awoken = new HashSet<Component>();
        private static readonly HashSet<Component> Started = new HashSet<Component>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<(Object target, float time)> PendingDestroys = new List<(Object, float)>();
        private static string pendingScene;
        private static Assembly gameAssembly;

        internal static IEnumerable<GameObject> AllGameObjects => GameObjects.ToArray();

        /// <summary>Set by Application.Quit; the host ends when it sees it.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>
        /// Starts the game as the player does: the [RuntimeInitializeOnLoadMethod] methods of the game
        /// assembly by load type around the load of the first scene.
        /// </summary>
        public static void Boot(Assembly game, string firstScene)
        {
            gameAssembly = game;
            // Only three load types run here. Unity also has AfterAssembliesLoaded and
            // BeforeSplashScreen, and this stub never invokes those.
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
            pendingScene = firstScene;
            ApplyPendingSceneLoad();
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Destroys every object, forgets the scene, time and input, then runs SubsystemRegistration again.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObjects.ToArray())
            {
                if (go.transform.parent == null)
                {
                    DestroyNow(go);
                }
            }

            GameObjects.Clear();
            Awoken.Clear();
            Started.Clear();
            Coroutines.Clear();
            PendingDestroys.Clear();
            pendingScene = null;
            QuitRequested = false;
            SceneManager.ResetState();
            Time.ResetState();
            Random.ResetState();
            PlayerPrefs.ResetState();
            Physics2D.ResetState();
            AudioListener.volume = 1f;
            InputSystem.InputState.Reset();
            if (gameAssembly != null)
            {
                RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
            }
        }

        /// <summary>Runs one frame of the given unscaled length.</summary>
        public static void Step(float unscaledDeltaTime)
        {
            InputSystem.InputState.BeginFrame();
            Time.Advance(unscaledDeltaTime);

            foreach (Behaviour behaviour in ActiveBehaviours().OrderBy(ExecutionOrder))
            {
                if (!Started.Contains(behaviour) && behaviour.isActiveAndEnabled)
                {
                    Started.Add(behaviour);
                    object result = InvokeMessage(behaviour, "Start");
                    if (result is IEnumerator routine && behaviour is MonoBehaviour mono)
                    {
                        StartCoroutine(mono, routine);
                    }
                }
            }

            // Each frame calls only Start and Update here. Unity also calls FixedUpdate on its
            // fixed timestep and LateUpdate after Update, and this loop never does either.
            foreach (Behaviour behaviour in ActiveBehaviours().OrderBy(ExecutionOrder))
            {
                if (Started.Contains(behaviour) && behaviour.isActiveAndEnabled)
                {
                    InvokeMessage(behaviour, "Update");
                }
            }

            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                coroutine.Tick();
            }

            Coroutines.RemoveAll(c => c.IsDone);
            // Triggers are checked once per frame, after Update and the coroutines. Unity resolves
            // physics and sends its trigger messages in the fixed-timestep physics step, before
            // Update.
            Physics2D.UpdateTriggers();
            ApplyPendingSceneLoad();
            ApplyDestroys();
        }

        /// <summary>Calls the named method on every enabled MonoBehaviour of the object that declares it.</summary>
        internal static void SendMessage(GameObject target, string methodName, object argument)
        {
            foreach (Component component in target.components.ToArray())
            {
                // Only active, enabled behaviours get the call, and a missing receiver is silently
                // ignored. Unity's SendMessage also reaches disabled components and, by default,
                // logs an error when no component has the method.
                if (component is MonoBehaviour behaviour && behaviour.isActiveAndEnabled)
                {
                    InvokeMessage(behaviour, methodName, argument);
                }
            }
        }

        internal static object InvokeMessage(object target, string methodName, params object[] arguments)
        {
            MethodInfo method = FindMessage(target.GetType(), methodName);
            if (method == null)
            {
                return null;
            }

            try
            {
                return method.Invoke(target, method.GetParameters().Length == 0 ? null : arguments);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException);
                return null;
            }
        }

        internal static void Register(GameObject go)
        {
            GameObjects.Add(go);
        }

        internal static void OnComponentAdded(Component component)
        {
            if (component.gameObject.activeInHierarchy)
            {
                Awake(component);
            }
        }

        internal static void OnHierarchyActiveChanged(GameObject go, bool active)
        {
            var objects = new List<GameObject>();
            CollectSubtree(go.transform, objects);
            foreach (GameObject item in objects)
            {
                if (item != go && !item.activeSelf)
                {
                    continue;
                }

                foreach (Component component in item.components.ToArray())
                {
                    if (active)
                    {
                        if (!Awoken.Contains(component))
                        {
                            Awake(component);
                        }
                        else if (component is Behaviour behaviour && behaviour.enabled)
                        {
                            InvokeMessage(component, "OnEnable");
                        }
                    }
                    else if (component is Behaviour behaviour && behaviour.enabled && Awoken.Contains(component))
                    {
                        StopAllCoroutines(behaviour);
                        InvokeMessage(component, "OnDisable");
                    }
                }
            }
        }

        internal static void OnEnabledChanged(Behaviour behaviour, bool enabled)
        {
            if (!behaviour.gameObject.activeInHierarchy)
            {
                return;
            }

            if (!Awoken.Contains(behaviour))
            {
                Awake(behaviour);
                return;
            }

            if (enabled)
            {
                InvokeMessage(behaviour, "OnEnable");
            }
            else
            {
                // Disabling a behaviour stops its coroutines in this stub. Unity stops them only
                // when the GameObject is deactivated or the behaviour destroyed, so a disabled
                // script's coroutines keep running there.
                StopAllCoroutines(behaviour);
                InvokeMessage(behaviour, "OnDisable");
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            Coroutines.Add(coroutine);
            coroutine.Tick();
            return coroutine;
        }

        internal static void StopAllCoroutines(Behaviour owner)
        {
            foreach (Coroutine coroutine in Coroutines.Where(c => c.Owner == (object)owner).ToArray())
            {
                coroutine.Stop();
            }
        }

        internal static void ScheduleDestroy(Object target, float delay)
        {
            PendingDestroys.Add((target, Time.time + delay));
        }

        internal static void RequestSceneLoad(string sceneName)
        {
            pendingScene = sceneName;
        }

        private static void RunInitializers(RuntimeInitializeLoadType loadType)
        {
            foreach (Type type in gameAssembly.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attribute != null && attribute.loadType == loadType)
                    {
                        method.Invoke(null, null);
                    }
                }
            }
        }

        private static void ApplyPendingSceneLoad()
        {
            if (pendingScene == null)
            {
                return;
            }

            string sceneName = pendingScene;
            pendingScene = null;
            foreach (GameObject go in GameObjects.ToArray())
            {
                if (!go.isDestroyed && go.transform.parent == null && !go.persistent)
                {
                    DestroyNow(go);
                }
            }

            SceneManager.Activate(sceneName);
        }

        private static void ApplyDestroys()
        {
            foreach (var pending in PendingDestroys.ToArray())
            {
                if (pending.time <= Time.time)
                {
                    PendingDestroys.Remove(pending);
                    DestroyNow(pending.target);
                }
            }
        }

        private static void DestroyNow(Object target)
        {
            if (target == null)
            {
                return;
            }

            if (target is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray())
                {
                    DestroyNow(child.gameObject);
                }

                bool wasActive = go.activeInHierarchy;
                foreach (Component component in go.components.ToArray())
                {
                    DestroyComponent(component, wasActive);
                }

                go.transform.DetachFromParent();
                go.isDestroyed = true;
                GameObjects.Remove(go);
            }
            else if (target is Component component)
            {
                // Destroying a Transform is silently skipped here. Unity refuses it too, but logs
                // an error.
                if (component is Transform)
                {
                    return;
                }

                DestroyComponent(component, component.gameObject.activeInHierarchy);
                component.gameObject.components.Remove(component);
            }
            else
            {
                target.isDestroyed = true;
            }
        }

        private static void DestroyComponent(Component component, bool wasActive)
        {
            if (component.isDestroyed)
            {
                return;
            }

            if (component is Behaviour behaviour)
            {
                StopAllCoroutines(behaviour);
                if (wasActive && behaviour.enabled && Awoken.Contains(component))
                {
                    InvokeMessage(component, "OnDisable");
                }
            }

            if (Awoken.Contains(component))
            {
                InvokeMessage(component, "OnDestroy");
            }

            component.isDestroyed = true;
            Awoken.Remove(component);
            Started.Remove(component);
        }

        private static void Awake(Component component)
        {
            Awoken.Add(component);
            InvokeMessage(component, "Awake");
            if (component is Behaviour behaviour && behaviour.enabled && !component.isDestroyed && component.gameObject.activeInHierarchy)
            {
                InvokeMessage(component, "OnEnable");
            }
        }

        private static IEnumerable<Behaviour> ActiveBehaviours()
        {
            var found = new List<Behaviour>();
            foreach (GameObject go in GameObjects.ToArray())
            {
                if (!go.isDestroyed && go.activeInHierarchy)
                {
                    found.AddRange(go.components.OfType<Behaviour>());
                }
            }

            return found;
        }

        private static int ExecutionOrder(Behaviour behaviour)
        {
            Type type = behaviour.GetType();
            if (!OrderCache.TryGetValue(type, out int order))
            {
                // The order comes only from [DefaultExecutionOrder]. Unity's project-wide Script
                // Execution Order settings have no counterpart here. Because OrderBy is stable,
                // equal orders keep the order in which objects were registered.
                order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                OrderCache[type] = order;
            }

            return order;
        }

        private static void CollectSubtree(Transform transform, List<GameObject> objects)
        {
            objects.Add(transform.gameObject);
            foreach (Transform child in transform.children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    CollectSubtree(child, objects);
                }
            }
        }

        private static MethodInfo FindMessage(Type type, string methodName)
        {
            if (MessageCache.TryGetValue((type, methodName), out MethodInfo cached))
            {
                return cached;
            }

            MethodInfo found = null;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                found = t.GetMethods(MessageFlags).FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length <= 1);
            }

            MessageCache[(type, methodName)] = found;
            return found;
        }
    }
}
