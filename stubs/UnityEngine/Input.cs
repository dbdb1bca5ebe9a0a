// Stand-in for the Unity engine (UnityEngine): key codes, input events and the per-frame input state.
using System.Collections.Generic;

namespace UnityEngine;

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
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadEnter = 271,
    UpArrow = 273,
    DownArrow = 274,
    RightArrow = 275,
    LeftArrow = 276,
    Mouse0 = 323,
    Mouse1 = 324,
    Mouse2 = 325
}

public enum EventType
{
    MouseDown = 0,
    MouseUp = 1,
    MouseMove = 2,
    MouseDrag = 3,
    KeyDown = 4,
    KeyUp = 5,
    ScrollWheel = 6,
    Repaint = 7,
    Layout = 8,
    Used = 12
}

// An IMGUI event. The pointer is kept in screen GUI pixels and read through GUI.matrix and the open groups.
public sealed class Event
{
    internal Vector2 _mouse;
    internal Vector2 _delta;

    public static Event current { get; internal set; }

    public EventType type { get; set; }

    public int button { get; set; }

    public KeyCode keyCode { get; set; }

    public char character { get; set; }

    public Vector2 mousePosition => GUI.ToGui(_mouse);

    public Vector2 delta => GUI.ToGui(_mouse) - GUI.ToGui(_mouse - _delta);

    public void Use() => type = EventType.Used;

    internal Event Copy() => (Event)MemberwiseClone();
}

public static class Input
{
    private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

    public static Vector2 mouseScrollDelta { get; private set; }

    public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);

    public static bool GetMouseButtonDown(int button) => Pressed.Contains(KeyCode.Mouse0 + button);

    /// <summary>
    /// Only the scroll wheel axis is read here, and every other name gives 0. Unity reads each axis
    /// set up in its input manager and throws for a name that is not set up.
    /// </summary>
    public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? 0.1f * mouseScrollDelta.y : 0f;

    // The events queued since the last frame become this frame's input.
    internal static void BeginFrame(Event[] events)
    {
        Pressed.Clear();
        float wheel = 0f;
        foreach (Event e in events)
        {
            KeyCode key = e.type == EventType.MouseDown ? KeyCode.Mouse0 + e.button : e.keyCode;
            switch (e.type)
            {
                case EventType.KeyDown when key != KeyCode.None:
                case EventType.MouseDown:
                    Pressed.Add(key);
                    break;
                case EventType.ScrollWheel:
                    wheel += e._delta.y;
                    break;
            }
        }

        mouseScrollDelta = new Vector2(0f, wheel);
    }
}
