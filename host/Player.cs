/*
 * Drives the game from outside the engine loop. Boot resets the engine and loads the first scene.
 * Every other call either changes input state, or finds UI or scene objects and acts on or reads
 * them. Time moves only when the engine is stepped in fixed 1/60 s frames. Keys and pointer
 * position set here stay as set until changed, so a held key lasts across later Frames calls.
 * Press, Click and Slide each run one frame themselves, so the game reacts before they return.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ZombieDefense.Host
{
    /// <summary>The player's actions on the running game: frames, keys, the pointer, buttons and what is on screen.</summary>
    public static class Player
    {
        public const float FrameSeconds = 1f / 60f;

        /// <summary>Starts the game from "SplashScene" with a fresh engine, saving under the given folder.</summary>
        public static void Boot(string dataFolder)
        {
            // A null folder skips this call, so the variable keeps whatever value it already had
            // in this process.
            if (dataFolder != null)
            {
                Environment.SetEnvironmentVariable(Application.DataPathVariable, dataFolder);
            }

            EngineLoop.Reset();
            EngineLoop.Boot(typeof(GameManager).Assembly, "SplashScene");
        }

        public static void Frames(int count)
        {
            // Stepping stops early once the engine reports a quit, so an overly large count does
            // not keep stepping a finished game; a count of zero or less runs nothing.
            for (int i = 0; i < count && !EngineLoop.QuitRequested; i++)
            {
                EngineLoop.Step(FrameSeconds);
            }
        }

        public static void Wait(float seconds)
        {
            // Seconds become whole frames by rounding: 0.5 s is 30 frames, 0.01 s is 0.6 and
            // rounds to 1, and 0.008 s is 0.48 and rounds to 0.
            Frames(Mathf.RoundToInt(seconds / FrameSeconds));
        }

        /// <summary>The key goes down for one frame.</summary>
        public static void Press(string key)
        {
            SetKey(key, true);
            Frames(1);
            // The release comes after exactly one frame, so the game sees the key down for that
            // single step; a key that was already held before the call ends up released too.
            SetKey(key, false);
        }

        /// <summary>Holds or releases a key, or the left mouse button as "mouse0".</summary>
        public static void SetKey(string name, bool down)
        {
            if (name.Equals("mouse0", StringComparison.OrdinalIgnoreCase))
            {
                InputState.SetMouseButton(0, down);
                return;
            }

            // The name is matched case-insensitively against the input system's Key enum, so
            // "space" and "Space" both work; a name that is not a member makes Enum.Parse throw.
            InputState.SetKey((Key)Enum.Parse(typeof(Key), name, true), down);
        }

        public static void Mouse(float x, float y)
        {
            InputState.SetMousePosition(new Vector2(x, y));
        }

        /// <summary>Clicks the active, clickable button whose text is the label, then runs one frame.</summary>
        public static bool Click(string label)
        {
            // When several buttons share a label, only the first one found is clicked; Label
            // decides what counts as the text.
            Button button = Object.FindObjectsByType<Button>()
                .FirstOrDefault(b => b.isActiveAndEnabled && b.IsInteractable() && Label(b) == label);
            if (button == null)
            {
                return false;
            }

            // The click goes straight to the button with null event data, so the pointer position
            // and mouse state set through this class play no part.
            button.OnPointerClick(null);
            Frames(1);
            return true;
        }

        public static bool Slide(string name, float value)
        {
            // Sliders are matched by GameObject name, not by any text, and nothing here checks
            // that the slider is active or interactable.
            Slider slider = Object.FindObjectsByType<Slider>().FirstOrDefault(s => s.gameObject.name == name);
            if (slider == null)
            {
                return false;
            }

            slider.value = value;
            Frames(1);
            return true;
        }

        /// <summary>The texts, buttons and sliders visible now, one a line.</summary>
        public static List<string> Screen()
        {
            var lines = new List<string>();
            foreach (TMP_Text text in Object.FindObjectsByType<TMP_Text>())
            {
                // Texts inside a button are left out here because the button line below already
                // shows them as its label.
                if (text.enabled && !string.IsNullOrWhiteSpace(text.text) && text.GetComponentInParent<Button>() == null)
                {
                    lines.Add("text: " + text.text.Replace("\n", " / "));
                }
            }

            foreach (Button button in Object.FindObjectsByType<Button>())
            {
                // Buttons are listed whether or not they can be clicked; the ones that cannot are
                // marked.
                lines.Add("button: [" + Label(button) + "]" + (button.IsInteractable() ? string.Empty : " (not clickable)"));
            }

            foreach (Slider slider in Object.FindObjectsByType<Slider>())
            {
                // Values print with up to two decimals in invariant culture: 0.5 gives "0.5", 1
                // gives "1" and 0.333 gives "0.33".
                lines.Add("slider: " + slider.gameObject.name + " = " + slider.value.ToString("0.##", CultureInfo.InvariantCulture));
            }

            return lines;
        }

        /// <summary>The active objects whose name holds the filter, with their world positions.</summary>
        public static List<string> Objects(string filter)
        {
            var lines = new List<string>();
            foreach (GameObject go in Object.FindObjectsByType<GameObject>())
            {
                // The match is ordinal and case-sensitive, and an empty filter matches every
                // object; only x and y are printed, each to two decimals.
                if (go.name.Contains(filter))
                {
                    Vector3 p = go.transform.position;
                    lines.Add(go.name + " (" + p.x.ToString("0.00", CultureInfo.InvariantCulture) + ", "
                        + p.y.ToString("0.00", CultureInfo.InvariantCulture) + ")");
                }
            }

            return lines;
        }

        private static string Label(Button button)
        {
            // The first TMP_Text on the button or its children gives the label, with line breaks
            // shown as " / ". A button without one is named by its GameObject name, so Click and
            // Screen use the same label either way.
            TMP_Text text = button.GetComponentInChildren<TMP_Text>();
            return text != null ? text.text.Replace("\n", " / ") : button.gameObject.name;
        }
    }
}
