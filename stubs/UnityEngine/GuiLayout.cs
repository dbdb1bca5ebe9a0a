// Stand-in for the Unity engine (UnityEngine): automatic GUI layout, laid out plainly in call order.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class GUILayoutOption
{
    internal readonly char Kind;               // 'w' width, 'h' height, 'm' max width
    internal readonly float Value;

    internal GUILayoutOption(char kind, float value)
    {
        Kind = kind;
        Value = value;
    }
}

// Controls go down the area one under another, or left to right inside BeginHorizontal;
// FlexibleSpace takes no room.
public static class GUILayout
{
    private sealed class Group
    {
        public float X, Y, Width, Height;      // origin, room across, height of a row so far
        public float CursorX, CursorY;
        public bool Horizontal;
    }

    private static readonly Stack<Group> Groups = new Stack<Group>();

    internal static void Reset() => Groups.Clear();

    private static Group Current
    {
        get
        {
            if (Groups.Count == 0)
            {
                Groups.Push(new Group { Width = Screen.width });
            }
            return Groups.Peek();
        }
    }

    public static GUILayoutOption Width(float width) => new GUILayoutOption('w', width);

    public static GUILayoutOption Height(float height) => new GUILayoutOption('h', height);

    public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption('m', maxWidth);

    /// <summary>
    /// The area's height is dropped, so nothing drawn inside is clipped to it, unlike Unity, where
    /// GUILayout.BeginArea cuts off whatever falls outside the area.
    /// </summary>
    public static void BeginArea(Rect screenRect) =>
        Groups.Push(new Group { X = screenRect.x, Y = screenRect.y, Width = screenRect.width, CursorX = screenRect.x, CursorY = screenRect.y });

    public static void EndArea() => Groups.Pop();

    public static void BeginHorizontal()
    {
        Group outer = Current;
        Groups.Push(new Group { X = outer.CursorX, Y = outer.CursorY, Width = outer.Width, CursorX = outer.CursorX, CursorY = outer.CursorY, Horizontal = true });
    }

    public static void EndHorizontal()
    {
        Group row = Groups.Pop();
        Current.CursorY += row.Height;
    }

    public static void Space(float pixels)
    {
        if (Current.Horizontal)
        {
            Current.CursorX += pixels;
        }
        else
        {
            Current.CursorY += pixels;
        }
    }

    public static void FlexibleSpace()
    {
    }

    public static void Label(string text, GUIStyle style) => GUI.Label(Next(style, text, null), text, style);

    public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) =>
        GUI.Button(Next(style, text, options), new GUIContent(text), style);

    public static string TextField(string text, int maxLength, GUIStyle style) => GUI.Edit(Next(style, text, null), text, maxLength);

    // The next control's rect: the full width down a column, its own size along a row.
    private static Rect Next(GUIStyle style, string text, GUILayoutOption[] options)
    {
        Group g = Current;
        RectOffset m = style.margin;
        float? width = null, height = null;
        float max = float.MaxValue;
        foreach (GUILayoutOption option in options ?? Array.Empty<GUILayoutOption>())
        {
            switch (option.Kind)
            {
                case 'w': width = option.Value; break;
                case 'h': height = option.Value; break;
                default: max = option.Value; break;
            }
        }

        float w = Math.Min(width ?? (g.Horizontal ? style.CalcSize(new GUIContent(text)).x : g.Width - m.left - m.right), max);
        float h = height ?? style.Height(text, w);
        Rect rect;
        if (g.Horizontal)
        {
            rect = new Rect(g.CursorX + m.left, g.Y + m.top, w, h);
            g.CursorX += m.left + w + m.right;
            g.Height = Math.Max(g.Height, m.top + h + m.bottom);
        }
        else
        {
            rect = new Rect(g.X + m.left, g.CursorY + m.top, w, h);
            g.CursorY += m.top + h + m.bottom;
        }
        return rect;
    }
}
