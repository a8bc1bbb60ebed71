/*
 * Plays the cursor sound when a pause-menu button is hovered or selected, at most once per frame
 * and only for interactable buttons, and can silence one selection made from code.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZombieDefense
{
    public sealed class PauseMenuButtonAudioFeedback : MonoBehaviour,
        IPointerEnterHandler,
        ISelectHandler
    {
        private Button button;
        private UiAudioPlayer audioPlayer;
        private bool suppressNextSelection;
        /// <summary>
        /// Starts at -1 so that no real frame number matches before the first sound plays.
        /// </summary>
        private int lastCursorFrame = -1;

        private void Awake()
        {
            button = GetComponent<Button>();
        }

        /// <summary>
        /// Until this is called, audioPlayer is null and PlayCursor stays silent.
        /// </summary>
        public void Initialize(UiAudioPlayer player)
        {
            audioPlayer = player;
        }

        /// <summary>
        /// Call this just before selecting the button from code; the next OnSelect clears the flag
        /// and plays nothing, and later selections sound again.
        /// </summary>
        public void SuppressNextSelection()
        {
            suppressNextSelection = true;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            PlayCursor();
        }

        public void OnSelect(BaseEventData eventData)
        {
            if (suppressNextSelection)
            {
                suppressNextSelection = false;
                return;
            }

            PlayCursor();
        }

        private void PlayCursor()
        {
            // Pointer enter and select can both fire in the same frame, so the frame check keeps
            // that to one sound.
            if (audioPlayer == null || button == null || !button.interactable
                || lastCursorFrame == Time.frameCount)
            {
                return;
            }

            lastCursorFrame = Time.frameCount;
            audioPlayer.Play(UiAudioCue.Cursor);
        }
    }
}
