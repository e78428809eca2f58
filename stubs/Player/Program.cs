// Stand-in for the Unity player: starts the game on a scene and runs frames at 60 per second of game time, driven by commands on standard input.
using System;
using System.Globalization;
using System.IO;
using StandIn;
using UnityEngine;

public static class Program
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public static int Main(string[] args)
    {
        string scene = "Assault";
        int width = 1280, height = 720;
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".sunstone");
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--scene": scene = args[i + 1]; break;
                case "--data": data = args[i + 1]; break;
                case "--size":
                    string[] size = args[i + 1].Split('x');
                    width = int.Parse(size[0], Invariant);
                    height = int.Parse(size[1], Invariant);
                    break;
                default:
                    Console.Error.WriteLine("usage: [--scene Assault|Defuse|Showcase] [--size WxH] [--data DIR]");
                    return 2;
            }
        }

        EngineHost.SetScenes("Assault", "Defuse", "Showcase");
        EngineHost.SetScreen(width, height);
        EngineHost.SetDataPath(data);
        EngineHost.Boot(scene);
        EngineHost.Step();

        string line;
        // Frames advance only as commands arrive and call for them, in game time, unlike the Unity
        // player, which runs its loop continuously in real time.
        while (!EngineHost.QuitRequested && (line = Console.ReadLine()) != null)
        {
            string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            string rest = words.Length > 1 ? words[1] : "";
            try
            {
                if (!Run(words[0], rest)) break;
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is IndexOutOfRangeException)
            {
                Console.WriteLine("? " + line + " (" + exception.Message + ")");
            }
        }
        return 0;
    }

    private static float Number(string text) => float.Parse(text, Invariant);

    private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    private static bool Run(string command, string rest)
    {
        string[] p = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (command)
        {
            case "wait": EngineHost.Run(Number(p[0])); break;
            case "press": EngineHost.Press(Key(p[0])); break;
            case "hold": EngineHost.KeyDown(Key(p[0])); break;
            case "release": EngineHost.KeyUp(Key(p[0])); EngineHost.Step(); break;
            case "look": EngineHost.MoveMouse(Number(p[0]), Number(p[1])); EngineHost.Step(); break;
            case "clickat": EngineHost.Click(Number(p[0]), Number(p[1])); break;
            case "type": EngineHost.Type(rest); break;
            case "screen": Console.Write(EngineHost.ScreenText()); break;
            case "quit": return false;
            case "click":
                foreach (var (rect, text) in EngineHost.Drawn)
                {
                    if (text.Contains(rest))
                    {
                        EngineHost.Click(rect.center.x, rect.center.y);
                        return true;
                    }
                }
                Console.WriteLine("? nothing drawn reads " + rest);
                break;
            case "touch":
                Finger(Number(p[0]), Number(p[1]), Number(p[0]), Number(p[1]), Number(p[2]));
                break;
            case "drag":
                Finger(Number(p[0]), Number(p[1]), Number(p[2]), Number(p[3]), Number(p[4]));
                break;
            default:
                Console.WriteLine("? unknown command " + command);
                break;
        }
        return !EngineHost.QuitRequested;
    }

    /// <summary>One finger from (x1, y1) to (x2, y2) over the given seconds, in GUI points.</summary>
    private static void Finger(float x1, float y1, float x2, float y2, float seconds)
    {
        int frames = Mathf.Max(2, Mathf.RoundToInt(seconds / EngineHost.FrameSeconds));
        for (int i = 0; i < frames; i++)
        {
            float t = (float)i / (frames - 1);
            TouchPhase phase = i == 0 ? TouchPhase.Began : i == frames - 1 ? TouchPhase.Ended : x1 == x2 && y1 == y2 ? TouchPhase.Stationary : TouchPhase.Moved;
            EngineHost.Touch(0, x1 + (x2 - x1) * t, y1 + (y2 - y1) * t, phase);
            EngineHost.Step();
        }
    }
}
