/*
 * Builds a shared set of GUIStyles and procedural textures the first time Ensure is called, then
 * serves as a toolkit for the mod's IMGUI screens. Ensure reads GUI.skin, so it has to run inside
 * an OnGUI call, and it must run before any style field is read. BeginScaled and Centered lay
 * screens out against a 1080-unit-tall reference. The draw helpers paint only during Repaint
 * events, so Layout passes draw nothing. Fonts are found by name among loaded Font assets and kept
 * only if they render glyphs. When a font is not found, styles fall back to the default skin font.
 */
using UnityEngine;

namespace MasterPortal;

internal static class UiTheme
{
    internal const float BaseHeight = 1080f;
    internal const float RowHeight = 34f;

    internal static GUIStyle Window;
    internal static GUIStyle Title;
    internal static GUIStyle Label;
    internal static GUIStyle Row;
    internal static GUIStyle Chip;
    internal static GUIStyle Field;
    internal static GUIStyle Distance;
    internal static GUIStyle Hint;

    internal static GUIStyle Heading;
    private static GUIStyle _headingPlain;
    internal static GUIStyle Overline;
    internal static GUIStyle CardTitle;
    internal static GUIStyle CardInfo;
    internal static GUIStyle Badge;
    internal static GUIStyle MapLabel;
    internal static GUIStyle Tooltip;
    internal static GUIStyle TooltipInfo;
    internal static GUIStyle KeyCap;
    internal static GUIStyle IconButton;
    internal static GUIStyle Symbol;
    internal static GUIStyle Chevron;
    internal static GUIStyle CenteredInfo;
    internal static GUIStyle Paragraph;
    internal static Texture2D Glow;
    internal static Texture2D Vignette;
    internal static Texture2D FadeLine;
    internal static Texture2D Diamond;
    internal static Color Energy { get; private set; }
    internal static readonly Color Text = new(0.95f, 0.92f, 0.86f);
    internal static readonly Color Muted = new(0.76f, 0.73f, 0.67f);
    internal static readonly Color Gold = new(1f, 0.78f, 0.35f);
    internal static readonly Color Ink = new(0.05f, 0.045f, 0.04f);

    private static Font _bodyFont;  // Valheim's own body font
    private static Font _titleFont; // the Norse display font

    internal static void Ensure()
    {
        // Window serves as the built flag, and every style and texture is created in this one
        // pass.
        if (Window != null) return;
        // A parsable configured glow color is moved 25% toward white; otherwise a fixed color is
        // used.
        Energy = ColorUtility.TryParseHtmlString(ModConfig.MasterGlowColor.Value, out var glow)
            ? Color.Lerp(glow, Color.white, 0.25f) : new Color(0.62f, 0.45f, 1f);
        FindFonts();

        Glow = GlowTexture(64);
        Vignette = VignetteTexture(128);
        FadeLine = FadeLineTexture(256);
        Diamond = DiamondTexture(48);
        // Each rounded texture is 2 * radius + 2 pixels wide, and the style border is half that.
        // Radius 12 gives a 26-pixel plate and a border of 13, so only the centre strip stretches
        // and the corners keep their shape.
        var plate = Rounded(new Color(0.070f, 0.064f, 0.058f, 0.97f), new Color(1f, 0.78f, 0.35f, 0.30f), 12);
        var quiet = Rounded(new Color(1f, 1f, 1f, 0.06f), new Color(1f, 1f, 1f, 0.08f), 7);
        var hover = Rounded(new Color(0.55f, 0.35f, 0.12f, 0.55f), new Color(1f, 0.78f, 0.35f, 0.60f), 7);
        var field = Rounded(new Color(0f, 0f, 0f, 0.50f), new Color(1f, 1f, 1f, 0.10f), 7);
        var focus = Rounded(new Color(0.10f, 0.075f, 0.04f, 0.90f), new Color(1f, 0.78f, 0.35f, 0.70f), 7);
        Window = new GUIStyle(GUI.skin.box)
        {
            normal = { background = plate },
            border = new RectOffset(13, 13, 13, 13)
        };
        Title = MakeText(24, FontStyle.Bold, TextAnchor.MiddleCenter, Gold, _titleFont);
        Label = MakeText(16, FontStyle.Bold, TextAnchor.MiddleLeft, Gold);
        Row = new GUIStyle(GUI.skin.button)
        {
            font = _bodyFont,
            fontSize = 17,
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(12, 12, 4, 4),
            border = new RectOffset(8, 8, 8, 8),
            normal = { background = quiet, textColor = Text },
            hover = { background = hover, textColor = Color.white },
            active = { background = hover, textColor = Color.white }
        };
        Chip = new GUIStyle(Row)
        {
            fontSize = 14,
            alignment = TextAnchor.MiddleCenter,
            padding = new RectOffset(10, 10, 3, 3),
            margin = new RectOffset(0, 6, 0, 6)
        };
        Field = new GUIStyle(GUI.skin.textField)
        {
            font = _bodyFont,
            fontSize = 18,
            padding = new RectOffset(10, 10, 6, 6),
            border = new RectOffset(8, 8, 8, 8),
            normal = { background = field, textColor = Text },
            hover = { background = field, textColor = Text },
            focused = { background = focus, textColor = Color.white }
        };
        Distance = MakeText(15, FontStyle.Normal, TextAnchor.MiddleRight, Muted);
        Hint = MakeText(14, FontStyle.Normal, TextAnchor.MiddleLeft, Muted);
        Hint.wordWrap = true;

        Heading = MakeText(30, FontStyle.Bold, TextAnchor.MiddleLeft, Gold, _titleFont);
        Overline = MakeText(12, FontStyle.Bold, TextAnchor.MiddleLeft, Muted);
        CardTitle = MakeText(17, FontStyle.Bold, TextAnchor.MiddleLeft, Text);
        CardInfo = MakeText(13, FontStyle.Normal, TextAnchor.MiddleLeft, Muted);
        Badge = MakeText(13, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
        MapLabel = MakeText(14, FontStyle.Bold, TextAnchor.MiddleCenter, Text);
        Tooltip = MakeText(17, FontStyle.Bold, TextAnchor.MiddleLeft, Text);
        TooltipInfo = MakeText(13, FontStyle.Normal, TextAnchor.MiddleLeft, Muted);
        KeyCap = MakeText(12, FontStyle.Bold, TextAnchor.MiddleCenter, Text);
        IconButton = MakeText(20, FontStyle.Bold, TextAnchor.MiddleCenter, Text);
        Symbol = MakeText(18, FontStyle.Bold, TextAnchor.MiddleCenter, Text);
        // Symbol uses the skin's default font rather than the body font. Bold is set again because
        // MakeText left it Normal whenever a body font existed.
        Symbol.font = null;
        Symbol.fontStyle = FontStyle.Bold;
        Chevron = new GUIStyle(Symbol) { fontSize = 26 };
        // Used only by HeadingFor when the title font cannot draw a heading's characters.
        _headingPlain = new GUIStyle(Heading) { font = _bodyFont, fontSize = 26 };
        CenteredInfo = new GUIStyle(CardInfo) { alignment = TextAnchor.MiddleCenter };
        Paragraph = new GUIStyle(Hint) { alignment = TextAnchor.UpperLeft };
    }

    /// <summary>
    /// The requested FontStyle applies only when no font was resolved and the default skin font is
    /// used. A found font is drawn as Normal.
    /// </summary>
    private static GUIStyle MakeText(int size, FontStyle style, TextAnchor anchor, Color color,
        Font font = null)
    {
        return new GUIStyle(GUI.skin.label)
        {
            font = font ?? _bodyFont,
            fontSize = size,
            fontStyle = font != null || _bodyFont != null ? FontStyle.Normal : style,
            alignment = anchor,
            wordWrap = false,
            clipping = TextClipping.Clip,
            padding = new RectOffset(0, 0, 0, 0),
            margin = new RectOffset(0, 0, 0, 0),
            normal = { textColor = color }
        };
    }

    private static void FindFonts()
    {
        // FindObjectsOfTypeAll also returns loaded assets that are not in a scene. The first
        // usable match for each name is kept.
        foreach (var font in Resources.FindObjectsOfTypeAll<Font>())
        {
            if (font == null) continue;
            if (_bodyFont == null && font.name == "AveriaSerifLibre-Bold" && CanRender(font))
                _bodyFont = font;
            else if (_titleFont == null && (font.name == "Norse-Bold" || font.name == "Norsebold")
                && CanRender(font))
                _titleFont = font;
        }
        // The title font falls back to the body font, and both can still be null.
        _titleFont = _titleFont ?? _bodyFont;
    }

    /// <summary>
    /// A font counts as usable if, after requesting glyphs at size 24, 'A' reports a positive
    /// advance. Any exception counts as unusable.
    /// </summary>
    private static bool CanRender(Font font)
    {
        try
        {
            font.RequestCharactersInTexture("Ag", 24);
            return font.GetCharacterInfo('A', out var glyph, 24) && glyph.advance > 0;
        }
        catch { return false; }
    }

    internal static GUIStyle HeadingFor(string text)
    {
        // With no separate title font there is nothing to fall back from, so the normal heading is
        // returned.
        if (_titleFont == null || _titleFont == _bodyFont || string.IsNullOrEmpty(text)) return Heading;
        foreach (var ch in text)
            if (!char.IsWhiteSpace(ch) && !_titleFont.HasCharacter(ch)) return _headingPlain;
        return Heading;
    }

    internal static float BeginScaled()
    {
        // The scale is screen height over 1080, floored at 0.75. A 1440-pixel screen gives 1.333,
        // and a 720-pixel screen gives 0.667, which is raised to 0.75. Callers must save
        // GUI.matrix before this and restore it afterwards.
        var scale = Mathf.Max(0.75f, Screen.height / BaseHeight);
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
        return scale;
    }

    internal static Rect Centered(float scale, float width, float height)
    {
        // The screen size is divided by the scale so the rect is in scaled units. At 1920x1080 and
        // scale 1, a 480 by 220 box lands at x 720, y 430.
        float x = Screen.width / scale;
        float y = Screen.height / scale;
        return new Rect((x - width) / 2f, (y - height) / 2f, width, height);
    }

    internal static void Fill(Rect rect, Color color, float radius = 0f)
    {
        if (Event.current.type != EventType.Repaint) return;
        // Border width 0 fills the rect, and the radius rounds its corners.
        GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, color, 0f, radius);
    }

    internal static void Outline(Rect rect, Color color, float width = 1f, float radius = 0f)
    {
        if (Event.current.type != EventType.Repaint) return;
        // A nonzero border width draws only the outline.
        GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, color, width, radius);
    }

    /// <summary>
    /// A square whose corner radius is half its side comes out as a circle.
    /// </summary>
    internal static void Circle(Vector2 center, float radius, Color color)
        => Fill(new Rect(center.x - radius, center.y - radius, radius * 2f, radius * 2f), color, radius);

    internal static void Ring(Vector2 center, float radius, float width, Color color)
        => Outline(new Rect(center.x - radius, center.y - radius, radius * 2f, radius * 2f), color, width, radius);

    internal static void GlowAt(Vector2 center, float radius, Color color)
        => Tinted(new Rect(center.x - radius, center.y - radius, radius * 2f, radius * 2f), Glow, color);

    internal static void Tinted(Rect rect, Texture texture, Color color)
    {
        if (Event.current.type != EventType.Repaint) return;
        // GUI.color multiplies the texture, so white textures take the given color. The previous
        // value is restored.
        var previous = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, texture);
        GUI.color = previous;
    }

    internal static void Shadowed(Rect rect, string text, GUIStyle style, Color color, float alpha = 1f)
    {
        if (Event.current.type != EventType.Repaint) return;
        // The shadow is a black copy offset 1 by 1.5 units at 85% of the alpha, drawn first so the
        // text sits on top.
        PaintText(new Rect(rect.x + 1f, rect.y + 1.5f, rect.width, rect.height), text, style, new Color(0f, 0f, 0f, 0.85f * alpha));
        PaintText(rect, text, style, Alpha(color, alpha));
    }

    internal static void DrawLabel(Rect rect, string text, GUIStyle style, Color color)
    {
        if (Event.current.type != EventType.Repaint) return;
        PaintText(rect, text, style, color);
    }

    private static void PaintText(Rect rect, string text, GUIStyle style, Color color)
    {
        // Styles are shared, so the text color is swapped only for this one label and then
        // restored. GUI.color is set to white so the caller's tint does not darken the color.
        var previousColor = GUI.color;
        var previousText = style.normal.textColor;
        GUI.color = Color.white;
        style.normal.textColor = color;
        GUI.Label(rect, text, style);
        style.normal.textColor = previousText;
        GUI.color = previousColor;
    }

    internal static float Width(GUIStyle style, string text) => style.CalcSize(new GUIContent(text)).x;

    internal static Color Alpha(Color color, float alpha) => new Color(color.r, color.g, color.b, color.a * alpha);

    // --- Procedural soft textures (antialiased rim, transparent outside) ---

    private static Texture2D Rounded(Color fill, Color border, int radius)
    {
        // Each pixel's distance to a rounded square is found by clamping its centre into the inner
        // square and subtracting the radius. Alpha fades across one pixel at the outline, and the
        // border color peaks half a pixel inside it. At radius 7 the texture is 16 pixels, with a
        // flat 2-pixel middle for stretching.
        int size = radius * 2 + 2;
        var texture = NewTexture(size, size);
        var pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            float cx = Mathf.Clamp(x + 0.5f, radius, size - radius);
            float cy = Mathf.Clamp(y + 0.5f, radius, size - radius);
            float distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy)) - radius;
            float shape = Mathf.Clamp01(0.5f - distance);
            float edge = Mathf.Clamp01(1f - Mathf.Abs(distance + 0.5f));
            var color = Color.Lerp(fill, border, edge);
            color.a *= shape;
            pixels[y * size + x] = color;
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    private static Texture2D GlowTexture(int size)
    {
        var texture = NewTexture(size, size);
        var pixels = new Color[size * size];
        float half = size / 2f;
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            // d runs from 0 at the centre to 1 at the inscribed circle. Alpha (1 - d) squared
            // fades to 0 there and stays 0 in the corners.
            float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(half, half)) / half;
            float a = Mathf.Clamp01(1f - d);
            pixels[y * size + x] = new Color(1f, 1f, 1f, a * a);
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    private static Texture2D DiamondTexture(int size)
    {
        var texture = NewTexture(size, size);
        var pixels = new Color[size * size];
        float half = size / 2f;
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            // d is a diamond-shaped distance. At size 48, alpha = (1 - d) * 16.8 is fully opaque
            // up to about d 0.94. The colour is white inside 0.72, drops to black by 0.8, and
            // leaves a dark rim before the edge.
            float d = (Mathf.Abs(x + 0.5f - half) + Mathf.Abs(y + 0.5f - half)) / half;
            float a = Mathf.Clamp01((1f - d) * half * 0.7f);
            float core = d < 0.72f ? 1f : Mathf.Clamp01((0.8f - d) * 12f);
            pixels[y * size + x] = new Color(core, core, core, a);
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    private static Texture2D VignetteTexture(int size)
    {
        var texture = NewTexture(size, size);
        var pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            float dx = Mathf.Abs((x + 0.5f) / size * 2f - 1f);
            float dy = Mathf.Abs((y + 0.5f) / size * 2f - 1f);
            // The larger axis distance gives a square falloff. Pixels are clear inside 0.7 and
            // ease up to 0.6 alpha at the border.
            float d = Mathf.Max(dx, dy);
            float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.7f, 1f, d));
            pixels[y * size + x] = new Color(0f, 0f, 0f, a * 0.6f);
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    private static Texture2D FadeLineTexture(int width)
    {
        var texture = NewTexture(width, 1);
        for (int x = 0; x < width; x++)
        {
            // The alpha is 1 - edge squared across a one-pixel-tall strip: 1 at the centre and 0
            // at both ends.
            float edge = Mathf.Abs((x + 0.5f) / width * 2f - 1f);
            texture.SetPixel(x, 0, new Color(1f, 1f, 1f, Mathf.Clamp01(1f - edge * edge)));
        }
        texture.Apply();
        return texture;
    }

    private static Texture2D NewTexture(int width, int height)
    {
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        return texture;
    }

}
