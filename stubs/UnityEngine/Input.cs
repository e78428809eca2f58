// Stand-in for the Unity engine: the legacy Input, fed each frame by the host.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public enum TouchPhase
    {
        Began,
        Moved,
        Stationary,
        Ended,
        Canceled
    }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        internal static Vector2 mouseDelta;
        internal static readonly List<Touch> touches = new List<Touch>();

        /// <summary>
        /// Always false in this stub, whereas Unity reports whether the device supports touch.
        /// </summary>
        public static bool touchSupported => false;
        public static Vector3 mousePosition { get; internal set; }
        public static int touchCount => touches.Count;

        /// <summary>The mouse position with a top-left origin, as IMGUI uses it.</summary>
        internal static Vector2 GuiMousePosition => new Vector2(mousePosition.x, Screen.height - mousePosition.y);

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        public static Touch GetTouch(int index) => touches[index];

        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return mouseDelta.x;
                case "Mouse Y": return mouseDelta.y;
                case "Horizontal": return Axis(KeyCode.D, KeyCode.RightArrow) - Axis(KeyCode.A, KeyCode.LeftArrow);
                case "Vertical": return Axis(KeyCode.W, KeyCode.UpArrow) - Axis(KeyCode.S, KeyCode.DownArrow);
                // An unknown axis name gives 0 here, and the keyboard axes jump straight to -1, 0
                // or 1, whereas Unity's default keyboard axes are smoothed and an unset axis is an
                // error.
                default: return 0f;
            }
        }

        private static float Axis(KeyCode key, KeyCode alternative) => GetKey(key) || GetKey(alternative) ? 1f : 0f;

        internal static void EndFrame()
        {
            down.Clear();
            mouseDelta = Vector2.zero;
        }
    }
}
