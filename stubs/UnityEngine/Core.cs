// Stand-in for the Unity engine (objects, components, transforms, behaviours): written from what the
// game calls; not Unity's source. It keeps the object model and lifecycle real and renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    /// <summary>Base of every engine object; a destroyed object compares equal to null.</summary>
    public class Object
    {
        private static int nextInstanceId = 1;
        private readonly int instanceId = nextInstanceId++;
        internal bool isDestroyed;

        public string name { get; set; }

        public HideFlags hideFlags { get; set; }

        public override string ToString()
        {
            return name + " (" + GetType().Name + ")";
        }

        public override bool Equals(object other)
        {
            return other is Object obj ? this == obj : other == null && isDestroyed;
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        private static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj.isDestroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object obj)
        {
            return !IsNull(obj);
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (!IsNull(obj))
            {
                EngineLoop.ScheduleDestroy(obj, t);
            }
        }

        /// <summary>
        /// Any game object is marked persistent here, a child as well as a root, whereas Unity
        /// applies DontDestroyOnLoad only to root objects and warns otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                go.persistent = true;
            }
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            return FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        }

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return FindObjectsByType<T>(findObjectsInactive).FirstOrDefault();
        }

        public static T[] FindObjectsByType<T>() where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            var found = new List<T>();
            bool includeInactive = findObjectsInactive == FindObjectsInactive.Include;
            foreach (GameObject go in EngineLoop.AllGameObjects)
            {
                if (go.isDestroyed || (!includeInactive && !go.activeInHierarchy))
                {
                    continue;
                }

                if (go is T asT)
                {
                    found.Add(asT);
                }

                foreach (Component component in go.components)
                {
                    if (component is T match && !component.isDestroyed)
                    {
                        found.Add(match);
                    }
                }
            }

            return found.ToArray();
        }

        /// <summary>Prefabs come only from Resources, which ships none here, so nothing reaches a copy.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // Every Instantiate overload ends here and throws, unlike Unity, which returns a copy
            // of the original.
            throw new NotSupportedException("The engine stand-in has no prefabs to instantiate: " + original);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return Instantiate(original);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return Instantiate(original);
        }
    }

    /// <summary>A named object in the scene that carries components and a transform.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;
        private bool activeSelfValue = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            tag = "Untagged";
            transform = new Transform();
            transform.Attach(this);
            this.components.Add(transform);
            EngineLoop.Register(this);
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; internal set; }

        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted as a tag here, whereas Unity throws when the tag is not defined
        /// in the project.
        /// </summary>
        public string tag { get; set; }

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.activeSelfValue)
                    {
                        return false;
                    }
                }

                return !isDestroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelfValue == value)
            {
                return;
            }

            bool wasActive = activeInHierarchy;
            activeSelfValue = value;
            bool nowActive = activeInHierarchy;
            if (wasActive != nowActive)
            {
                EngineLoop.OnHierarchyActiveChanged(this, nowActive);
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform))
            {
                return transform;
            }

            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type required in new[] { require.m_Type0, require.m_Type1 })
                {
                    if (required != null && GetComponent(required) == null)
                    {
                        AddComponent(required);
                    }
                }
            }

            if (componentType == typeof(RectTransform))
            {
                if (transform is RectTransform existing)
                {
                    return existing;
                }

                var rect = new RectTransform();
                rect.TakeOver(transform);
                components[components.IndexOf(transform)] = rect;
                transform = rect;
                return rect;
            }

            var component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            components.Add(component);
            EngineLoop.OnComponentAdded(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
            {
                if (!component.isDestroyed && type.IsInstanceOfType(component))
                {
                    return component;
                }
            }

            return null;
        }

        public T[] GetComponents<T>()
        {
            return components.Where(c => !c.isDestroyed).OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            transform.CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return default;
        }
    }

    /// <summary>Base of everything attached to a GameObject.</summary>
    public class Component : Object
    {
        private GameObject owner;

        public GameObject gameObject => owner;

        public Transform transform => owner != null ? owner.transform : null;

        public string tag
        {
            get => owner.tag;
        }

        internal virtual void Attach(GameObject go)
        {
            owner = go;
            // The name is copied once, so renaming the game object later leaves the component's
            // name behind. In Unity, a component's name always reads and writes the game object's
            // name.
            name = go.name;
        }

        public T GetComponent<T>()
        {
            return owner.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            return owner.GetComponents<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return owner.GetComponentInChildren<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return owner.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return owner.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return owner.GetComponentInParent<T>();
        }
    }

    /// <summary>A component that can be switched on and off.</summary>
    public class Behaviour : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value)
                {
                    return;
                }

                enabledValue = value;
                EngineLoop.OnEnabledChanged(this, value);
            }
        }

        public bool isActiveAndEnabled => enabledValue && gameObject != null && gameObject.activeInHierarchy && !isDestroyed;
    }

    /// <summary>Base of the game's scripts: lifecycle messages and coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new ArgumentNullException(nameof(routine));
            }

            if (!isActiveAndEnabled)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }

            return EngineLoop.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.Stop();
            }
        }

    }

    /// <summary>Data asset base; here assets are plain JSON files read by Resources.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = string.Empty;
            EngineLoop.InvokeMessage(instance, "Awake");
            EngineLoop.InvokeMessage(instance, "OnEnable");
            return instance;
        }
    }
}
