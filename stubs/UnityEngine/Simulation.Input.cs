// Stand-in for the Unity engine (UnityEngine): input injected by the host, queued for the next frame.
using System.Collections.Generic;

namespace UnityEngine;

public static partial class Simulation
{
    private static readonly List<Event> Queue = new List<Event>();
    private static Vector2 _mouse;          // the pointer now, in GUI pixels (origin top left)
    private static Vector2 _frameMouse;     // the pointer at the last frame

    public static void KeyDown(KeyCode key, char character = '\0') => Add(EventType.KeyDown, key, character);

    public static void KeyUp(KeyCode key) => Add(EventType.KeyUp, key);

    // Each character is a key press carrying it (and its key, where it has one), then the release.
    public static void TypeText(string text)
    {
        foreach (char c in text)
        {
            KeyCode key = KeyFor(c);
            KeyDown(key, c);
            if (key != KeyCode.None)
            {
                KeyUp(key);
            }
        }
    }

    public static void MouseMove(float x, float y)
    {
        _mouse = new Vector2(x, y);
        Add(EventType.MouseMove);
    }

    public static void MouseDown(int button) => Add(EventType.MouseDown, button: button);

    public static void MouseUp(int button) => Add(EventType.MouseUp, button: button);

    public static void MouseDrag(float x, float y)
    {
        Vector2 from = _mouse;
        _mouse = new Vector2(x, y);
        Add(EventType.MouseDrag, delta: _mouse - from);
    }

    public static void Wheel(float notches) => Add(EventType.ScrollWheel, delta: new Vector2(0f, notches));

    private static void Add(EventType type, KeyCode key = KeyCode.None, char character = '\0', int button = 0, Vector2 delta = default)
    {
        Queue.Add(new Event { type = type, keyCode = key, character = character, button = button, _mouse = _mouse, _delta = delta });
    }

    private static KeyCode KeyFor(char c)
    {
        char lower = char.ToLowerInvariant(c);
        if (lower >= 'a' && lower <= 'z')
        {
            return KeyCode.A + (lower - 'a');
        }

        if (c >= '0' && c <= '9')
        {
            return KeyCode.Alpha0 + (c - '0');
        }

        switch (c)
        {
            case ' ': return KeyCode.Space;
            case '\b': return KeyCode.Backspace;
            case '\t': return KeyCode.Tab;
            case '\n': return KeyCode.Return;
            default: return KeyCode.None;
        }
    }
}
