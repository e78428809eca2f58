// Stand-in for the Unity engine: immediate-mode GUI that answers clicks and typing and records what the Repaint pass drew.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        KeyDown = 4,
        Repaint = 7,
        Used = 12
    }

    public sealed class Event
    {
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        /// <summary>Typed text that a KeyDown event carries.</summary>
        internal string characters = "";

        public static Event current { get; internal set; } = new Event { type = EventType.Repaint };

        public void Use() { type = EventType.Used; }
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public enum ScaleMode
    {
        StretchToFill,
        ScaleAndCrop,
        ScaleToFit
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        /// <summary>Deep-copies the style states.</summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
        }

        public static GUIStyle none => new GUIStyle();

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle box { get; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
        public GUIStyle textField { get; } = new GUIStyle();
    }

    public sealed class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; } = "";
        public static GUIContent none => new GUIContent();
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Leaves GUI.matrix as it was and ignores the angle and pivot, whereas Unity's version
        /// rotates later drawing about the pivot.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { GUI.matrix = GUI.matrix; }
    }

    public static class GUI
    {
        /// <summary>What the last Repaint pass drew: controls with their text.</summary>
        internal static readonly List<(Rect rect, string text)> drawn = new List<(Rect, string)>();
        private static readonly List<(Rect rect, string text)> drawing = new List<(Rect, string)>();
        private static string nextControlName;
        private static string focused;
        private static int controlIndex;

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static void RunPasses(List<Behaviour> behaviours, Event inputEvent)
        {
            if (inputEvent != null) Pass(behaviours, inputEvent);
            drawing.Clear();
            Pass(behaviours, new Event { type = EventType.Repaint, mousePosition = inputEvent?.mousePosition ?? Input.GuiMousePosition });
            drawn.Clear();
            drawn.AddRange(drawing);
        }

        private static void Pass(List<Behaviour> behaviours, Event e)
        {
            foreach (Behaviour b in behaviours)
            {
                if (!b.isActiveAndEnabled) continue;
                Event.current = e;
                color = Color.white;
                enabled = true;
                matrix = Matrix4x4.identity;
                controlIndex = 0;
                Engine.Send(b, "OnGUI");
            }
        }

        private static void Record(Rect rect, string text)
        {
            if (Event.current.type == EventType.Repaint) drawing.Add((rect, text ?? ""));
        }

        private static bool Clicked(Rect rect, EventType type)
        {
            Event e = Event.current;
            if (!enabled || e.type != type || !rect.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        public static void Label(Rect position, string text) => Record(position, text);
        /// <summary>
        /// The style is ignored here and only the rect and text are recorded, whereas Unity draws
        /// the label with the style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text);

        /// <summary>
        /// Draws nothing and records nothing in drawn, so textures never appear in the host's
        /// screen text, whereas Unity draws the image.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

        public static bool Button(Rect position, string text)
        {
            Record(position, text);
            // Returns true on any mouse-up inside the rect, even if the press began elsewhere,
            // whereas Unity's button also needs the press to start on it.
            return Clicked(position, EventType.MouseUp);
        }

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Button(position, content.text);

        public static void SetNextControlName(string name) { nextControlName = name; }
        public static void FocusControl(string name) { focused = name; }

        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            string id = nextControlName ?? "#" + controlIndex;
            nextControlName = null;
            controlIndex++;
            text = text ?? "";
            Event e = Event.current;
            if (e.type == EventType.MouseDown && position.Contains(e.mousePosition)) focused = id;
            if (e.type == EventType.KeyDown && focused == id && e.characters.Length > 0)
            {
                foreach (char c in e.characters)
                {
                    if (c == '\b') { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
                    else if (!char.IsControl(c) && text.Length < maxLength) text += c;
                }
                e.Use();
            }
            Record(position, text);
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Event e = Event.current;
            if (enabled && e.type == EventType.MouseDown && position.Contains(e.mousePosition))
            {
                // Only a mouse-down moves the value here and the slider is not recorded in drawn,
                // whereas Unity's slider also follows a drag and draws itself.
                value = leftValue + Mathf.Clamp01((e.mousePosition.x - position.x) / position.width) * (rightValue - leftValue);
                e.Use();
            }
            return value;
        }
    }
}
