// Stand-in for the Unity engine (UnityEngine.InputSystem): written from what the game calls; not Unity's source.
// One keyboard and one mouse, no gamepad; the host and tests drive them through InputState.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Only these keys exist, in an order of their own, so their numeric values do not match the
    /// Input System's Key enum, which has many more keys.
    /// </summary>
    public enum Key
    {
        None,
        Space,
        Enter,
        Escape,
        LeftArrow,
        RightArrow,
        UpArrow,
        DownArrow,
        A,
        D,
        S,
        W,
        Digit1,
        Digit2,
        Digit3,
        Digit4,
        Numpad1,
        Numpad2,
        Numpad3,
        Numpad4,
        NumpadEnter,
        F8,
        F9,
        F10,
        F11,
        F12
    }

    /// <summary>A button: isPressed is its state now; wasPressedThisFrame is true in the frame it went down.</summary>
    public class ButtonControl
    {
        private bool down;
        private bool pressedSinceLastFrame;
        private bool pressedThisFrame;

        internal ButtonControl()
        {
        }

        public bool isPressed => down;

        /// <summary>
        /// There is no wasReleasedThisFrame here, unlike the Input System's ButtonControl.
        /// </summary>
        public bool wasPressedThisFrame => pressedThisFrame;

        internal void Set(bool value)
        {
            if (value && !down)
            {
                pressedSinceLastFrame = true;
            }
            down = value;
        }

        internal void BeginFrame()
        {
            pressedThisFrame = pressedSinceLastFrame;
            pressedSinceLastFrame = false;
        }

        internal void Reset()
        {
            down = false;
            pressedSinceLastFrame = false;
            pressedThisFrame = false;
        }
    }

    public sealed class KeyControl : ButtonControl
    {
        /// <summary>
        /// The key argument is ignored. The Input System's KeyControl keeps it as keyCode.
        /// </summary>
        internal KeyControl(Key key)
        {
        }
    }

    public sealed class Vector2Control
    {
        internal Vector2 value;

        internal Vector2Control()
        {
        }

        public Vector2 ReadValue()
        {
            return value;
        }
    }

    public sealed class Keyboard
    {
        private static readonly Keyboard instance = new Keyboard();
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        private Keyboard()
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key != Key.None)
                {
                    keys[key] = new KeyControl(key);
                }
            }
        }

        /// <summary>
        /// This always returns the single keyboard. In the Input System, current is null when no
        /// keyboard is present.
        /// </summary>
        public static Keyboard current => instance;

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out KeyControl control))
                {
                    throw new ArgumentOutOfRangeException(nameof(key), key, "Key not on this keyboard");
                }
                return control;
            }
        }

        public KeyControl aKey => keys[Key.A];
        public KeyControl dKey => keys[Key.D];
        public KeyControl sKey => keys[Key.S];
        public KeyControl wKey => keys[Key.W];
        public KeyControl leftArrowKey => keys[Key.LeftArrow];
        public KeyControl rightArrowKey => keys[Key.RightArrow];
        public KeyControl upArrowKey => keys[Key.UpArrow];
        public KeyControl downArrowKey => keys[Key.DownArrow];
        public KeyControl spaceKey => keys[Key.Space];
        public KeyControl enterKey => keys[Key.Enter];
        public KeyControl numpadEnterKey => keys[Key.NumpadEnter];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl digit1Key => keys[Key.Digit1];
        public KeyControl digit2Key => keys[Key.Digit2];
        public KeyControl digit3Key => keys[Key.Digit3];
        public KeyControl digit4Key => keys[Key.Digit4];
        public KeyControl numpad1Key => keys[Key.Numpad1];
        public KeyControl numpad2Key => keys[Key.Numpad2];
        public KeyControl numpad3Key => keys[Key.Numpad3];
        public KeyControl numpad4Key => keys[Key.Numpad4];

        internal IEnumerable<KeyControl> allKeys => keys.Values;
    }

    public sealed class Mouse
    {
        private static readonly Mouse instance = new Mouse();

        private Mouse()
        {
        }

        public static Mouse current => instance;

        public Vector2Control position { get; } = new Vector2Control();

        /// <summary>
        /// Only the pointer position and the left button exist. The Input System's Mouse also has
        /// right and middle buttons, scroll and delta.
        /// </summary>
        public ButtonControl leftButton { get; } = new ButtonControl();
    }

    /// <summary>No gamepad is ever attached, so current is null.</summary>
    public sealed class Gamepad
    {
        private Gamepad()
        {
        }

        public static Gamepad current => null;

        public ButtonControl buttonSouth { get; } = new ButtonControl();
    }

    /// <summary>The stand-in's own input driver (not part of Unity): the host and tests set the state here.</summary>
    public static class InputState
    {
        private static readonly Vector2 ScreenCentre = new Vector2(960f, 540f);

        static InputState()
        {
            Mouse.current.position.value = ScreenCentre;
        }

        public static void SetKey(Key key, bool down)
        {
            Keyboard.current[key].Set(down);
        }

        /// <summary>Button 0 is the left button, the only one the game reads.</summary>
        public static void SetMouseButton(int button, bool down)
        {
            if (button != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(button), button, "Only the left button (0) exists here");
            }
            Mouse.current.leftButton.Set(down);
        }

        public static void SetMousePosition(Vector2 pixels)
        {
            Mouse.current.position.value = pixels;
        }

        /// <summary>Everything up, no pending presses, pointer at the screen centre.</summary>
        public static void Reset()
        {
            foreach (KeyControl key in Keyboard.current.allKeys)
            {
                key.Reset();
            }
            Mouse.current.leftButton.Reset();
            Mouse.current.position.value = ScreenCentre;
        }

        /// <summary>Called by the frame loop first thing each frame: presses since the last frame become this frame's.</summary>
        internal static void BeginFrame()
        {
            foreach (KeyControl key in Keyboard.current.allKeys)
            {
                key.BeginFrame();
            }
            Mouse.current.leftButton.BeginFrame();
        }
    }
}
