using System;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ZombieDefense.Host
{
    /// <summary>
    /// Plays the Unity player's part on a console: boots the game at "SplashScene", steps frames at a
    /// fixed 1/60 s and reads one command a line from standard input.
    /// </summary>
    public static class Program
    {
        private const float FrameSeconds = 1f / 60f;

        public static int Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--data")
                {
                    Environment.SetEnvironmentVariable(Application.DataPathVariable, args[i + 1]);
                }
            }

            Application.logMessageReceived += (message, stackTrace, type) => Console.WriteLine("[" + type + "] " + message);
            EngineLoop.Boot(typeof(GameManager).Assembly, "SplashScene");
            string line;
            while (!EngineLoop.QuitRequested && (line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#"))
                {
                    continue;
                }

                string argument = words.Length > 1 ? words[1].Trim() : string.Empty;
                if (words[0] == "quit")
                {
                    break;
                }

                try
                {
                    Run(words[0], argument);
                }
                catch (Exception exception) when (exception is FormatException || exception is ArgumentException)
                {
                    Console.WriteLine("? " + line + ": " + exception.Message);
                }
            }

            if (EngineLoop.QuitRequested)
            {
                Console.WriteLine("Application.Quit: the game has ended.");
            }

            return 0;
        }

        private static void Run(string command, string argument)
        {
            switch (command)
            {
                case "wait":
                    Frames(Mathf.RoundToInt(float.Parse(argument, CultureInfo.InvariantCulture) / FrameSeconds));
                    break;
                case "press":
                    SetKey(argument, true);
                    Frames(1);
                    SetKey(argument, false);
                    break;
                case "hold":
                    SetKey(argument, true);
                    break;
                case "release":
                    SetKey(argument, false);
                    break;
                case "mouse":
                    string[] xy = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    InputState.SetMousePosition(new Vector2(
                        float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture)));
                    break;
                case "click":
                    Click(argument);
                    break;
                case "slide":
                    int split = argument.LastIndexOf(' ');
                    Slide(argument.Substring(0, split), float.Parse(argument.Substring(split + 1), CultureInfo.InvariantCulture));
                    break;
                case "screen":
                    PrintScreen();
                    break;
                case "objects":
                    PrintObjects(argument);
                    break;
                default:
                    Console.WriteLine("? unknown command: " + command);
                    break;
            }
        }

        private static void Frames(int count)
        {
            for (int i = 0; i < count && !EngineLoop.QuitRequested; i++)
            {
                EngineLoop.Step(FrameSeconds);
            }
        }

        private static void SetKey(string name, bool down)
        {
            if (name.Equals("mouse0", StringComparison.OrdinalIgnoreCase))
            {
                InputState.SetMouseButton(0, down);
                return;
            }

            InputState.SetKey((Key)Enum.Parse(typeof(Key), name, true), down);
        }

        private static string Label(Button button)
        {
            TMP_Text text = button.GetComponentInChildren<TMP_Text>();
            return text != null ? text.text : button.gameObject.name;
        }

        private static void Click(string label)
        {
            Button button = Object.FindObjectsByType<Button>()
                .FirstOrDefault(b => b.isActiveAndEnabled && b.IsInteractable() && Label(b) == label);
            if (button == null)
            {
                Console.WriteLine("? no clickable button: " + label);
                return;
            }

            button.OnPointerClick(null);
            Frames(1);
        }

        private static void Slide(string name, float value)
        {
            Slider slider = Object.FindObjectsByType<Slider>().FirstOrDefault(s => s.gameObject.name == name);
            if (slider == null)
            {
                Console.WriteLine("? no slider: " + name);
                return;
            }

            slider.value = value;
            Frames(1);
        }

        private static void PrintScreen()
        {
            Console.WriteLine("--- screen (" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + ", time scale " + Time.timeScale + ")");
            foreach (TMP_Text text in Object.FindObjectsByType<TMP_Text>())
            {
                if (text.enabled && !string.IsNullOrWhiteSpace(text.text) && text.GetComponentInParent<Button>() == null)
                {
                    Console.WriteLine("text: " + text.text.Replace("\n", " / "));
                }
            }

            foreach (Button button in Object.FindObjectsByType<Button>())
            {
                Console.WriteLine("button: [" + Label(button) + "]" + (button.IsInteractable() ? string.Empty : " (not clickable)"));
            }

            foreach (Slider slider in Object.FindObjectsByType<Slider>())
            {
                Console.WriteLine("slider: " + slider.gameObject.name + " = " + slider.value.ToString("0.##", CultureInfo.InvariantCulture));
            }
        }

        private static void PrintObjects(string filter)
        {
            foreach (GameObject go in Object.FindObjectsByType<GameObject>())
            {
                if (go.name.Contains(filter))
                {
                    Vector3 p = go.transform.position;
                    Console.WriteLine(go.name + " (" + p.x.ToString("0.00", CultureInfo.InvariantCulture) + ", "
                        + p.y.ToString("0.00", CultureInfo.InvariantCulture) + ")");
                }
            }
        }
    }
}
