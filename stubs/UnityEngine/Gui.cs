// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI controls, styles and what was drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public static class GUI
{
    private static readonly Stack<Vector2> Groups = new Stack<Vector2>();
    private static readonly Dictionary<string, int> Named = new Dictionary<string, int>();
    private static GUISkin _skin;
    private static Vector2 _offset;
    private static int _owner;
    private static int _sequence;
    private static string _nextName;
    private static int _hot;
    internal static List<GuiItem> Drawn;      // set during a Repaint pass

    public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

    public static Color color { get; set; } = Color.white;

    public static GUISkin skin => _skin ??= new GUISkin();

    // Each OnGUI call starts from a clean state.
    internal static void Begin(MonoBehaviour owner)
    {
        matrix = Matrix4x4.identity;
        color = Color.white;
        Groups.Clear();
        _offset = Vector2.zero;
        _owner = owner._id;
        _sequence = 0;
        _nextName = null;
        GUILayout.Reset();
    }

    // Control ids follow the order of the calls within one behaviour's OnGUI, so they match across passes.
    internal static int NextId()
    {
        int id = unchecked(_owner * 1024 + ++_sequence);
        if (_nextName != null)
        {
            Named[_nextName] = id;
            _nextName = null;
        }
        return id;
    }

    internal static Vector2 ToGui(Vector2 screen)
    {
        Vector3 p = matrix.inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0f));
        return new Vector2(p.x, p.y) - _offset;
    }

    private static Rect ToScreen(Rect rect)
    {
        Vector3 a = matrix.MultiplyPoint3x4(new Vector3(rect.x + _offset.x, rect.y + _offset.y, 0f));
        Vector3 b = matrix.MultiplyPoint3x4(new Vector3(rect.xMax + _offset.x, rect.yMax + _offset.y, 0f));
        return new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
    }

    // Text drawn during Repaint is kept for Simulation.LastGui; buttons and fields are kept even when empty.
    // The same text drawn again within 2 pixels (a drop shadow) is kept once, as the later draw.
    private static void Record(string kind, string text, Rect rect, bool focused = false)
    {
        if (Drawn == null || Event.current.type != EventType.Repaint
            || (kind != "button" && kind != "field" && string.IsNullOrEmpty(text)))
        {
            return;
        }

        var item = new GuiItem { Kind = kind, Text = text ?? string.Empty, Rect = ToScreen(rect), Focused = focused };
        GuiItem last = Drawn.Count > 0 ? Drawn[Drawn.Count - 1] : null;
        if (last != null && last.Kind == kind && last.Text == item.Text
            && Math.Abs(last.Rect.x - item.Rect.x) <= 2f && Math.Abs(last.Rect.y - item.Rect.y) <= 2f)
        {
            Drawn.RemoveAt(Drawn.Count - 1);
        }
        Drawn.Add(item);
    }

    public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("box", content.text, position);

    public static void Label(Rect position, string text, GUIStyle style) => Record("label", text, position);

    public static bool Button(Rect position, GUIContent content, GUIStyle style)
    {
        int id = NextId();
        Record("button", content.text, position);
        return Press(id, position);
    }

    // A button fires on the release of a press that began on it, when the release is over it too.
    internal static bool Press(int id, Rect rect)
    {
        Event e = Event.current;
        if (e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition))
        {
            _hot = id;
            e.Use();
        }
        else if (e.type == EventType.MouseUp && _hot == id)
        {
            _hot = 0;
            e.Use();
            return rect.Contains(e.mousePosition);
        }
        return false;
    }

    // A single-line field: a click focuses it; while focused, typed characters and Backspace edit it.
    internal static string Edit(Rect rect, string text, int maxLength)
    {
        int id = NextId();
        Event e = Event.current;
        text ??= string.Empty;
        if (e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition))
        {
            GUIUtility.keyboardControl = id;
            e.Use();
        }
        else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
        {
            if (e.keyCode == KeyCode.Backspace)
            {
                text = text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
                e.Use();
            }
            else if (e.character >= ' ')
            {
                text = maxLength > 0 && text.Length >= maxLength ? text : text + e.character;
                e.Use();
            }
        }

        Record("field", text, rect, GUIUtility.keyboardControl == id);
        return text;
    }

    // Textures are not drawn: there is no graphics device.
    public static void DrawTexture(Rect position, Texture image)
    {
    }

    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
        Color color, float borderWidth, float borderRadius)
    {
    }

    public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
    {
    }

    // Inside a group, drawing and the pointer are relative to the group's corner.
    public static void BeginGroup(Rect position)
    {
        Groups.Push(_offset);
        _offset += position.position;
    }

    public static void EndGroup() => _offset = Groups.Pop();

    public static void SetNextControlName(string name) => _nextName = name;

    public static void FocusControl(string name) =>
        GUIUtility.keyboardControl = name != null && Named.TryGetValue(name, out int id) ? id : 0;
}

public static class GUIUtility
{
    // The id of the control with keyboard focus; 0 for none.
    public static int keyboardControl { get; set; }
}

public class GUIContent
{
    public static readonly GUIContent none = new GUIContent(string.Empty);

    public GUIContent(string text)
    {
        this.text = text;
    }

    public string text { get; set; }
}

public sealed class GUIStyleState
{
    public Texture2D background { get; set; }

    public Color textColor { get; set; }
}

public sealed class GUIStyle
{
    public GUIStyle()
    {
    }

    public GUIStyle(GUIStyle other)
    {
        font = other.font;
        fontSize = other.fontSize;
        fontStyle = other.fontStyle;
        alignment = other.alignment;
        wordWrap = other.wordWrap;
        clipping = other.clipping;
        padding = Copy(other.padding);
        margin = Copy(other.margin);
        border = Copy(other.border);
        normal = Copy(other.normal);
        hover = Copy(other.hover);
        active = Copy(other.active);
        focused = Copy(other.focused);
    }

    private static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

    private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };

    public static GUIStyle none { get; } = new GUIStyle();

    public Font font { get; set; }

    public int fontSize { get; set; }

    public FontStyle fontStyle { get; set; }

    public TextAnchor alignment { get; set; }

    public bool wordWrap { get; set; }

    public TextClipping clipping { get; set; }

    public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);

    public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);

    public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);

    public GUIStyleState normal { get; set; } = new GUIStyleState();

    public GUIStyleState hover { get; set; } = new GUIStyleState();

    public GUIStyleState active { get; set; } = new GUIStyleState();

    public GUIStyleState focused { get; set; } = new GUIStyleState();

    // An estimate (there are no glyphs): 0.55 em per character, 1.3 em per line, plus the padding.
    public Vector2 CalcSize(GUIContent content)
    {
        string[] lines = (content?.text ?? string.Empty).Split('\n');
        int longest = 0;
        foreach (string line in lines)
        {
            longest = Math.Max(longest, line.Length);
        }
        return new Vector2(0.55f * Em * longest + padding.left + padding.right, 1.3f * Em * lines.Length + padding.top + padding.bottom);
    }

    private float Em => fontSize > 0 ? fontSize : 13f;

    // The height of the text laid in the given width, wrapped when the style wraps.
    internal float Height(string text, float width)
    {
        Vector2 size = CalcSize(new GUIContent(text));
        float room = width - padding.left - padding.right;
        int lines = wordWrap && room > 0f ? (int)Math.Ceiling((size.x - padding.left - padding.right) / room) : 1;
        return size.y + 1.3f * Em * Math.Max(0, lines - 1);
    }
}

public sealed class GUISkin
{
    public GUIStyle box { get; } = Default();

    public GUIStyle button { get; } = Default();

    public GUIStyle label { get; } = Default();

    public GUIStyle textField { get; } = Default();

    private static GUIStyle Default() => new GUIStyle
    {
        padding = new RectOffset(4, 4, 4, 4),
        margin = new RectOffset(4, 4, 4, 4),
        normal = { textColor = Color.white }
    };
}

// One text the GUI drew in the last Repaint: kind "label", "box", "button" or "field", with its screen rect.
public sealed class GuiItem
{
    public string Kind;
    public string Text;
    public Rect Rect;
    public bool Focused;
}
