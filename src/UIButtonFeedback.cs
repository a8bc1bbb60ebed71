/*
 * Scales the UI element up slightly on hover and down on press, then restores the scale it started
 * with. All four pointer handlers share the captured base scale and a hover flag. When a Button is
 * present but not interactable, enter, down and up leave the scale unchanged, but exit always
 * resets it.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZombieDefense
{
    public sealed class UIButtonFeedback : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        private Button button;
        /// <summary>
        /// Taken from the transform in Awake, so each multiplier applies to the starting scale and
        /// hover and press effects never compound.
        /// </summary>
        private Vector3 baseScale = Vector3.one;
        private bool isPointerOver;

        private void Awake()
        {
            button = GetComponent<Button>();
            baseScale = transform.localScale;
        }

        private void OnEnable()
        {
            // Clears any hover or press scale left over from when the object was disabled.
            transform.localScale = baseScale;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            isPointerOver = true;
            if (CanAnimate())
            {
                transform.localScale = baseScale * 1.05f;
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            isPointerOver = false;
            transform.localScale = baseScale;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (CanAnimate())
            {
                transform.localScale = baseScale * 0.97f;
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (CanAnimate())
            {
                // A release after the pointer left goes back to the base scale, not the hover one.
                transform.localScale = isPointerOver ? baseScale * 1.05f : baseScale;
            }
        }

        private bool CanAnimate()
        {
            // Without a Button the element always animates; with base scale 1, hover gives 1.05
            // and press gives 0.97.
            return button == null || button.interactable;
        }
    }
}
