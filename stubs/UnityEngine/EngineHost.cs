// Stand-in for the Unity engine: the host's interface (the player stand-in and the tests drive the game only through it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StandIn
{
    public static class EngineHost
    {
        public const float FrameSeconds = 1f / 60f;
        private static Event pendingEvent;

        /// <summary>Scene names by build index.</summary>
        public static void SetScenes(params string[] names) => SceneManager.buildScenes = names;

        public static void SetScreen(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }

        public static void SetDataPath(string path)
        {
            Application.persistentDataPath = path;
            PlayerPrefs.Reload();
        }

        public static bool QuitRequested => Application.quitRequested;

        /// <summary>Starts as a player does: clears everything, runs the RuntimeInitializeOnLoadMethod methods around loading the scene.</summary>
        public static void Boot(string scene)
        {
            Engine.ClearScene(true);
            SceneManager.Reset();
            Physics.Reset();
            UnityEngine.AI.NavMesh.active.Clear();
            Input.held.Clear();
            Input.touches.Clear();
            Input.EndFrame();
            Application.quitRequested = false;
            pendingEvent = null;
            RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.LoadNow(scene);
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        private static void RunInitializers(RuntimeInitializeLoadType when)
        {
            foreach (Assembly assembly in GameAssemblies())
            {
                foreach (Type type in assembly.GetTypes())
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attribute != null && attribute.loadType == when) method.Invoke(null, null);
                    }
                }
            }
        }

        /// <summary>The assemblies beside the host that are built against the engine.</summary>
        private static IEnumerable<Assembly> GameAssemblies()
        {
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                AssemblyName name;
                try { name = AssemblyName.GetAssemblyName(file); }
                catch (BadImageFormatException) { continue; }
                if (name.Name == "UnityEngine") continue;
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
                if (assembly == null)
                {
                    try { assembly = Assembly.Load(name); }
                    catch (Exception) { continue; }
                }
                if (assembly.GetReferencedAssemblies().Any(r => r.Name == "UnityEngine")) yield return assembly;
            }
        }

        /// <summary>Runs one frame.</summary>
        public static void Step(float seconds = FrameSeconds)
        {
            Event e = pendingEvent;
            pendingEvent = null;
            Engine.Frame(seconds, e);
            for (int i = Input.touches.Count - 1; i >= 0; i--)
            {
                UnityEngine.Touch touch = Input.touches[i];
                if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
                {
                    Input.touches.RemoveAt(i);
                    continue;
                }
                // A finger the host does not move again stays where it is.
                touch.phase = TouchPhase.Stationary;
                touch.deltaPosition = Vector2.zero;
                Input.touches[i] = touch;
            }
        }

        /// <summary>Runs frames for the given game time; stops early when the game quits.</summary>
        public static void Run(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameSeconds));
            for (int i = 0; i < frames && !QuitRequested; i++) Step();
        }

        public static void KeyDown(KeyCode key)
        {
            if (Input.held.Add(key)) Input.down.Add(key);
        }

        public static void KeyUp(KeyCode key)
        {
            Input.held.Remove(key);
        }

        /// <summary>Key (or mouse button) down for one frame, then up for the next.</summary>
        public static void Press(KeyCode key)
        {
            KeyDown(key);
            if (key == KeyCode.Mouse0) pendingEvent = MouseEvent(EventType.MouseDown);
            if (key == KeyCode.Backspace) pendingEvent = new Event { type = EventType.KeyDown, mousePosition = Input.GuiMousePosition, characters = "\b" };
            Step();
            KeyUp(key);
            if (key == KeyCode.Mouse0) pendingEvent = MouseEvent(EventType.MouseUp);
            Step();
        }

        /// <summary>Mouse axes moved by dx, dy units over the next frame.</summary>
        public static void MoveMouse(float dx, float dy) => Input.mouseDelta = new Vector2(dx, dy);

        /// <summary>Mouse position in GUI points (top-left origin).</summary>
        public static void SetMousePosition(float x, float y) => Input.mousePosition = new Vector3(x, Screen.height - y, 0f);

        /// <summary>Left click at a GUI point: a frame with the button down, a frame with it up.</summary>
        public static void Click(float x, float y)
        {
            SetMousePosition(x, y);
            Press(KeyCode.Mouse0);
        }

        /// <summary>Text typed into the focused text field over one frame.</summary>
        public static void Type(string text)
        {
            pendingEvent = new Event { type = EventType.KeyDown, mousePosition = Input.GuiMousePosition, characters = text };
            Step();
        }

        /// <summary>Sets a finger for the next frame at a GUI point (top-left origin).</summary>
        public static void Touch(int fingerId, float x, float y, TouchPhase phase)
        {
            Vector2 position = new Vector2(x, Screen.height - y);
            int index = Input.touches.FindIndex(t => t.fingerId == fingerId);
            Vector2 delta = index >= 0 ? position - Input.touches[index].position : Vector2.zero;
            UnityEngine.Touch touch = new UnityEngine.Touch { fingerId = fingerId, position = position, deltaPosition = delta, phase = phase };
            if (index >= 0) Input.touches[index] = touch;
            else Input.touches.Add(touch);
        }

        private static Event MouseEvent(EventType type) => new Event { type = type, mousePosition = Input.GuiMousePosition };

        /// <summary>What the last frame drew: each label, button, box and text field with its rect.</summary>
        public static IReadOnlyList<(Rect rect, string text)> Drawn => GUI.drawn;

        /// <summary>The last frame as text, one control a line: "[x y w h] text".</summary>
        public static string ScreenText()
        {
            StringBuilder text = new StringBuilder();
            foreach (var (rect, label) in GUI.drawn)
            {
                if (!string.IsNullOrWhiteSpace(label)) text.Append('[').Append(rect).Append("] ").AppendLine(label.Replace("\n", " | "));
            }
            return text.ToString();
        }

        /// <summary>The names of the sound clips played since start.</summary>
        public static IReadOnlyList<string> PlayedSounds => AudioListener.played;
    }
}
