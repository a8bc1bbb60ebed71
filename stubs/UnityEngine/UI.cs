// Stand-in for the Unity engine (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events, UnityEngine.InputSystem.UI
// and the UI types of UnityEngine): written from what the game calls; not Unity's source. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Listeners run in the order they were added; a null listener is ignored.</summary>
    public sealed class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            if (call != null)
            {
                listeners.Add(call);
            }
        }

        public void RemoveListener(UnityAction call)
        {
            listeners.RemoveAll(listener => listener == call);
        }

        public void RemoveAllListeners()
        {
            listeners.Clear();
        }

        /// <summary>Runs the listeners present when called, so a listener may change the list.</summary>
        public void Invoke()
        {
            foreach (UnityAction listener in listeners.ToArray())
            {
                listener();
            }
        }
    }

    public sealed class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call)
        {
            if (call != null)
            {
                listeners.Add(call);
            }
        }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }

    public sealed class Font : Object
    {
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public bool pixelPerfect { get; set; }
        public bool overrideSorting { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingOrder { get; set; }

        /// <summary>Layout is never deferred here, so there is nothing to flush.</summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped, so event data here holds no state. Unity's
        /// BaseEventData keeps it and exposes the current input module and selected object from it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public sealed class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem)
            : base(eventSystem)
        {
        }
    }

    public sealed class EventSystem : MonoBehaviour
    {
        private static readonly List<EventSystem> enabledSystems = new List<EventSystem>();

        /// <summary>The most recently enabled EventSystem that is still enabled, or null.</summary>
        public static EventSystem current
        {
            get
            {
                enabledSystems.RemoveAll(system => system == null);
                return enabledSystems.Count > 0 ? enabledSystems[enabledSystems.Count - 1] : null;
            }
        }

        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// Selecting the object already selected does nothing. Otherwise the enabled IDeselectHandler
        /// components of the old object get OnDeselect, then those of the new one get OnSelect, at once.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected)
            {
                return;
            }

            GameObject previous = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            var eventData = new BaseEventData(this);
            foreach (IDeselectHandler handler in HandlersOf<IDeselectHandler>(previous))
            {
                handler.OnDeselect(eventData);
            }

            foreach (ISelectHandler handler in HandlersOf<ISelectHandler>(selected))
            {
                handler.OnSelect(eventData);
            }
        }

        private static List<T> HandlersOf<T>(GameObject target)
            where T : class
        {
            var handlers = new List<T>();
            if (target == null)
            {
                return handlers;
            }

            foreach (Component component in target.GetComponents<Component>())
            {
                if (component is T handler && (!(component is Behaviour behaviour) || behaviour.isActiveAndEnabled))
                {
                    handlers.Add(handler);
                }
            }

            return handlers;
        }

        private void OnEnable()
        {
            enabledSystems.Remove(this);
            enabledSystems.Add(this);
        }

        private void OnDisable()
        {
            enabledSystems.Remove(this);
        }

        private void OnDestroy()
        {
            enabledSystems.Remove(this);
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public sealed class InputSystemUIInputModule : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
        public float fadeDuration;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition
        {
            ColorTint = 1,
        }

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;

        /// <summary>
        /// False when interactable is off, or when an enabled CanvasGroup on this object or a parent
        /// has interactable or blocksRaycasts off.
        /// </summary>
        public bool IsInteractable()
        {
            if (!interactable)
            {
                return false;
            }

            for (Transform current = transform; current != null; current = current.parent)
            {
                foreach (CanvasGroup group in current.GetComponents<CanvasGroup>())
                {
                    // A CanvasGroup with blocksRaycasts off also blocks interaction here. Unity's
                    // Selectable checks only interactable and stops climbing at a group with
                    // ignoreParentGroups, which this stub lacks.
                    if (group.enabled && (!group.interactable || !group.blocksRaycasts))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }

    public sealed class Button : Selectable, IPointerClickHandler
    {
        public UnityEvent onClick { get; } = new UnityEvent();

        /// <summary>A click counts only on an active, enabled and interactable button.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            // The event data is never read, so any pointer button counts as a click. Unity's
            // Button reacts only to the left button.
            if (gameObject.activeInHierarchy && enabled && IsInteractable())
            {
                onClick.Invoke();
            }
        }
    }

    public sealed class Slider : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0,
        }

        private float minimum;
        private float maximum = 1f;
        private bool whole;
        private float current;

        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public UnityEvent<float> onValueChanged { get; } = new UnityEvent<float>();

        /// <summary>Changing a bound or wholeNumbers re-clamps the value, notifying when it moves.</summary>
        public float minValue
        {
            get => minimum;
            set
            {
                minimum = value;
                Set(current, true);
            }
        }

        public float maxValue
        {
            get => maximum;
            set
            {
                maximum = value;
                Set(current, true);
            }
        }

        public bool wholeNumbers
        {
            get => whole;
            set
            {
                whole = value;
                Set(current, true);
            }
        }

        /// <summary>Clamped to minValue..maxValue (rounded with wholeNumbers); onValueChanged fires on a change.</summary>
        public float value
        {
            get => current;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        private void Set(float input, bool notify)
        {
            float clamped = Mathf.Clamp(input, minimum, maximum);
            if (whole)
            {
                clamped = (float)Math.Round(clamped);
            }

            if (clamped == current)
            {
                return;
            }

            current = clamped;
            if (notify)
            {
                onValueChanged.Invoke(current);
            }
        }
    }

    public sealed class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ScaleWithScreenSize = 1,
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight = 0,
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public sealed class GraphicRaycaster : MonoBehaviour
    {
    }

    public sealed class RectMask2D : MonoBehaviour
    {
    }
}
