/*
 * Runs the game headless from a console. Main boots the player with the argument after --data, or
 * null, and echoes engine log messages to standard output. It then reads standard input line by
 * line and splits each line into a command word and the rest. Run maps that word to a Player call
 * or a printed listing. Format, argument and index errors from a bad line are printed, and the
 * loop goes on.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ZombieDefense.Host
{
    /// <summary>
    /// Plays the Unity player's part on a console: boots the game at "SplashScene", steps frames at a
    /// fixed 1/60 s and reads one command a line from standard input.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            int dataOption = Array.IndexOf(args, "--data");
            Application.logMessageReceived += (message, stackTrace, type) => Console.WriteLine("[" + type + "] " + message);
            // When --data is missing or is the last argument, Boot gets null.
            Player.Boot(dataOption >= 0 && dataOption + 1 < args.Length ? args[dataOption + 1] : null);
            string line;
            // QuitRequested is tested before each read, so a quit raised by the previous command
            // ends the loop without waiting for more input.
            while (!EngineLoop.QuitRequested && (line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // A count of 2 keeps everything after the first word together: 'slide Music Volume
                // 0.8' gives 'slide' and 'Music Volume 0.8'.
                string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0 && !words[0].StartsWith("#"))
                {
                    // Exceptions of any other type are not caught here and propagate out of Main.
                    try
                    {
                        Run(words[0], words.Length > 1 ? words[1].Trim() : string.Empty);
                    }
                    catch (Exception exception) when (exception is FormatException || exception is ArgumentException
                        || exception is IndexOutOfRangeException)
                    {
                        Console.WriteLine("? " + line + ": " + exception.Message);
                    }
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
            // Only click and slide can set this to false, when they report that no target was
            // found.
            bool done = true;
            switch (command)
            {
                case "wait":
                    Player.Wait(float.Parse(argument, CultureInfo.InvariantCulture));
                    break;
                case "press":
                    Player.Press(argument);
                    break;
                case "hold":
                case "release":
                    Player.SetKey(argument, command == "hold");
                    break;
                case "mouse":
                    string[] xy = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    Player.Mouse(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
                    break;
                case "click":
                    done = Player.Click(argument);
                    break;
                case "slide":
                    // The last space splits the name from the value, so the name may hold spaces.
                    // With no space, Substring(0, -1) throws an ArgumentOutOfRangeException, which
                    // Main catches and prints as an ArgumentException.
                    int split = argument.LastIndexOf(' ');
                    done = Player.Slide(argument.Substring(0, split), float.Parse(argument.Substring(split + 1), CultureInfo.InvariantCulture));
                    break;
                case "screen":
                    Console.WriteLine("--- screen (" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + ", time scale " + Time.timeScale + ")");
                    Player.Screen().ForEach(Console.WriteLine);
                    break;
                case "objects":
                    Player.Objects(argument).ForEach(Console.WriteLine);
                    break;
                default:
                    Console.WriteLine("? unknown command: " + command);
                    break;
            }

            if (!done)
            {
                Console.WriteLine("? nothing to " + command + ": " + argument);
            }
        }
    }
}
