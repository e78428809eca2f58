/*
 * Merges keyboard and mouse reads from Unity's Input with state that the touch controls push in.
 * One-frame presses, mouse-button starts and look deltas collect during a frame. A hidden runner
 * clears them in its LateUpdate, so they only expire once Ensure has run. Holds and the move
 * vector persist until they are set again. Touch holds, mouse holds, move and look are ignored
 * unless TouchActive is set, while a Press counts even without it.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game's one input layer: the keyboard and mouse merged with what the touch controls feed in.
/// Touch presses last one frame; touch holds, moves and looks count only while TouchActive.
/// </summary>
public static class SunstoneInput
{
    public static bool TouchActive;

    private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
    private static readonly HashSet<int> mouseHeld = new HashSet<int>();
    private static readonly HashSet<int> mouseStarted = new HashSet<int>();
    private static float moveX;
    private static float moveZ;
    private static float lookX;
    private static float lookY;
    private static Runner runner;

    /// <summary>Creates the runner that clears one-frame presses and look deltas at the end of each frame.</summary>
    public static void Ensure()
    {
        // Only one runner is ever created. It is kept across scene loads and hidden from the
        // hierarchy.
        if (runner != null) return;
        GameObject go = new GameObject("Sunstone Input");
        Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideInHierarchy;
        runner = go.AddComponent<Runner>();
    }

    public static void Press(KeyCode key) => pressed.Add(key);

    public static void SetHold(KeyCode key, bool down)
    {
        if (down) held.Add(key);
        else held.Remove(key);
    }

    public static void SetMouseHold(int button, bool down)
    {
        // A start is recorded only when the button was not already held, so repeated down calls
        // produce one GetMouseButtonDown.
        if (down && mouseHeld.Add(button)) mouseStarted.Add(button);
        else if (!down) mouseHeld.Remove(button);
    }

    public static void SetMove(float x, float z)
    {
        moveX = x;
        moveZ = z;
    }

    public static void AddLook(float dx, float dy)
    {
        lookX += dx;
        lookY += dy;
    }

    public static bool GetKey(KeyCode key) => Input.GetKey(key) || pressed.Contains(key) || (TouchActive && held.Contains(key));
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key) || pressed.Contains(key);
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button) || (TouchActive && mouseHeld.Contains(button));
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button) || (TouchActive && mouseStarted.Contains(button));

    /// <summary>
    /// Keys and touch are added together and then clamped. Holding W with a touch move of 0.5 gives
    /// 1.5, which is returned as 1. Holding A and D together cancels to 0.
    /// </summary>
    public static float MoveX() => Mathf.Clamp(Axis(KeyCode.D, KeyCode.A) + (TouchActive ? moveX : 0f), -1f, 1f);
    public static float MoveZ() => Mathf.Clamp(Axis(KeyCode.W, KeyCode.S) + (TouchActive ? moveZ : 0f), -1f, 1f);
    public static float LookX() => Input.GetAxis("Mouse X") + (TouchActive ? lookX : 0f);
    public static float LookY() => Input.GetAxis("Mouse Y") + (TouchActive ? lookY : 0f);

    private static float Axis(KeyCode positive, KeyCode negative) =>
        (Input.GetKey(positive) ? 1f : 0f) - (Input.GetKey(negative) ? 1f : 0f);

    private sealed class Runner : MonoBehaviour
    {
        private void LateUpdate()
        {
            pressed.Clear();
            mouseStarted.Clear();
            lookX = 0f;
            lookY = 0f;
        }
    }
}
