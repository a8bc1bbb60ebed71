// Stand-in for the Unity engine (Transform, RectTransform): written from what the game calls; not
// Unity's source. Positions, rotations and scales compose through the parent chain as in a scene graph.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Position, rotation and scale of an object, and its place in the hierarchy.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;

        public int childCount => children.Count;

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Inverse(parentTransform.rotation) * value;
        }

        /// <summary>
        /// This property is read-only in this stub, as is localEulerAngles; in Unity both can also
        /// be set.
        /// </summary>
        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
        }

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 scale = localScale;
                for (Transform t = parentTransform; t != null; t = t.parentTransform)
                {
                    scale = Vector3.Scale(scale, t.localScale);
                }

                return scale;
            }
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            // Turns only about z, by the angle of value's x and y, and ignores z. Unity instead
            // sets the rotation that takes Vector3.right to value, which can tilt out of the
            // plane.
            set => rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(value.y, value.x) * Mathf.Rad2Deg);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform == null ? local : parentTransform.TransformPoint(local);
        }

        private Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
            Vector3 unrotated = Inverse(localRotation) * (local - localPosition);
            return new Vector3(Divide(unrotated.x, localScale.x), Divide(unrotated.y, localScale.y), Divide(unrotated.z, localScale.z));
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            return TransformPoint(vector) - TransformPoint(Vector3.zero);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentTransform)
            {
                return;
            }

            bool wasActive = gameObject.activeInHierarchy;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }

            bool nowActive = gameObject.activeInHierarchy;
            if (wasActive != nowActive)
            {
                EngineLoop.OnHierarchyActiveChanged(gameObject, nowActive);
            }
        }

        public Transform GetChild(int index)
        {
            // An out-of-range index throws the list's ArgumentOutOfRangeException here, where
            // Unity throws a UnityException.
            return children[index];
        }

        /// <summary>Finds a descendant by a path of child names such as "a/b", inactive children included.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.Find(child => child.gameObject.name == part);
                if (current == null)
                {
                    return null;
                }
            }

            return current;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (t == other)
                {
                    return true;
                }
            }

            return false;
        }

        private void SetSiblingIndex(int index)
        {
            // A root transform keeps its place here, while Unity reorders root objects within the
            // scene.
            if (parentTransform != null)
            {
                parentTransform.children.Remove(this);
                parentTransform.children.Insert(Mathf.Clamp(index, 0, parentTransform.children.Count), this);
            }
        }

        public void SetAsFirstSibling()
        {
            SetSiblingIndex(0);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }

        internal void TakeOver(Transform previous)
        {
            Attach(previous.gameObject);
            localPosition = previous.localPosition;
            localRotation = previous.localRotation;
            localScale = previous.localScale;
            parentTransform = previous.parentTransform;
            if (parentTransform != null)
            {
                parentTransform.children[parentTransform.children.IndexOf(previous)] = this;
            }

            children.AddRange(previous.children);
            foreach (Transform child in children)
            {
                child.parentTransform = this;
            }

            previous.children.Clear();
        }

        /// <summary>Collects from this object and its children; inactive children only when asked.</summary>
        internal void CollectInChildren<T>(List<T> found, bool includeInactive)
        {

            foreach (Component component in gameObject.components)
            {
                if (component is T match && !component.isDestroyed)
                {
                    found.Add(match);
                }
            }

            foreach (Transform child in children.ToArray())
            {
                if (includeInactive || child.gameObject.activeSelf)
                {
                    child.CollectInChildren(found, includeInactive);
                }
            }
        }

        internal void DetachFromParent()
        {
            parentTransform?.children.Remove(this);
            parentTransform = null;
        }

        private static Quaternion Inverse(Quaternion rotation)
        {
            return new Quaternion(-rotation.x, -rotation.y, -rotation.z, rotation.w);
        }

        private static float Divide(float value, float by)
        {
            return by == 0f ? 0f : value / by;
        }
    }

    /// <summary>The transform of a UI element: anchors and size kept as state.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>
        /// offsetMin and offsetMax are independent values here, and rect ignores them as it ignores
        /// anchoredPosition. In Unity they are computed from, and write back to, anchoredPosition
        /// and sizeDelta.
        /// </summary>
        public Vector2 offsetMin { get; set; }

        public Vector2 offsetMax { get; set; }

        /// <summary>The size from the anchors within the parent's rectangle plus sizeDelta; the screen for a root.</summary>
        public Rect rect
        {
            get
            {
                Rect parentRect = parent is RectTransform rectParent ? rectParent.rect : new Rect(0f, 0f, Screen.width, Screen.height);
                float width = sizeDelta.x + (anchorMax.x - anchorMin.x) * parentRect.width;
                float height = sizeDelta.y + (anchorMax.y - anchorMin.y) * parentRect.height;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }
    }
}
