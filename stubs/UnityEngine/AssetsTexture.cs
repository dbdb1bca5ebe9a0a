// Stand-in for the Unity engine (UnityEngine): textures that keep their pixels, sprites, and a graphics
// layer with no device: nothing is drawn, but blits and clears move pixels.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Texture : Object
{
    // Row by row from the bottom-left corner, as the engine lays pixels out.
    internal Color[] Pixels;

    internal Texture(int width, int height)
    {
        this.width = width;
        this.height = height;
        Pixels = new Color[width * height];
    }

    public int width { get; }
    public int height { get; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

    private Color Texel(int x, int y)
    {
        if (wrapMode == TextureWrapMode.Repeat)
        {
            x = (x % width + width) % width;
            y = (y % height + height) % height;
        }
        return Pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
    }

    // The colour at texture coordinates u, v (0..1), nearest or bilinear by the filter mode.
    internal Color Sample(float u, float v)
    {
        float fx = u * width - 0.5f;
        float fy = v * height - 0.5f;
        if (filterMode == FilterMode.Point)
        {
            return Texel(Mathf.RoundToInt(fx), Mathf.RoundToInt(fy));
        }

        int x0 = Mathf.FloorToInt(fx);
        int y0 = Mathf.FloorToInt(fy);
        float tx = fx - x0;
        float ty = fy - y0;
        Color bottom = Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), tx);
        Color top = Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), tx);
        return Color.Lerp(bottom, top, ty);
    }
}

public sealed class Texture2D : Texture
{
    private static Texture2D _white;
    private bool _readable = true;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        : base(width, height)
    {
    }

    public static Texture2D whiteTexture
    {
        get
        {
            if (_white == null)
            {
                _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite", hideFlags = HideFlags.HideAndDontSave };
                _white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
            }
            return _white;
        }
    }

    public void SetPixels(Color[] colors)
    {
        CheckReadable();
        if (colors.Length != Pixels.Length)
        {
            throw new ArgumentException($"SetPixels needs {Pixels.Length} colours, got {colors.Length}");
        }
        Pixels = (Color[])colors.Clone();
    }

    public void SetPixel(int x, int y, Color color)
    {
        CheckReadable();
        if (x >= 0 && x < width && y >= 0 && y < height)
        {
            Pixels[y * width + x] = color;
        }
    }

    public Color[] GetPixels()
    {
        CheckReadable();
        return (Color[])Pixels.Clone();
    }

    public Color32[] GetPixels32()
    {
        CheckReadable();
        return Pixels.Select(c => (Color32)c).ToArray();
    }

    // Copies a rectangle of the active render texture to destX, destY; with none active (the
    // screen) nothing is read.
    public void ReadPixels(Rect source, int destX, int destY)
    {
        CheckReadable();
        RenderTexture from = RenderTexture.active;
        if (from == null)
        {
            return;
        }

        for (int y = 0; y < (int)source.height; y++)
        {
            for (int x = 0; x < (int)source.width; x++)
            {
                int sx = (int)source.x + x, sy = (int)source.y + y;
                int dx = destX + x, dy = destY + y;
                if (sx >= 0 && sx < from.width && sy >= 0 && sy < from.height
                    && dx >= 0 && dx < width && dy >= 0 && dy < height)
                {
                    Pixels[dy * width + dx] = from.Pixels[sy * from.width + sx];
                }
            }
        }
    }

    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
    {
        CheckReadable();
        _readable = !makeNoLongerReadable;
    }

    private void CheckReadable()
    {
        if (!_readable)
        {
            throw new InvalidOperationException($"Texture '{name}' is not readable.");
        }
    }
}

public sealed class RenderTexture : Texture
{
    private static readonly List<RenderTexture> Pool = new List<RenderTexture>();

    public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height)
    {
        this.format = format;
    }

    public static RenderTexture active { get; set; }

    public RenderTextureFormat format { get; }
    public int antiAliasing { get; set; } = 1;

    // A pooled texture of the same size and format, with whatever it last held, or a new one.
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
    {
        RenderTexture texture = Pool.FirstOrDefault(t => t != null && t.width == width && t.height == height && t.format == format);
        if (texture == null)
        {
            return new RenderTexture(width, height, depthBuffer, format);
        }
        Pool.Remove(texture);
        return texture;
    }

    public static void ReleaseTemporary(RenderTexture temp)
    {
        if (temp != null && !Pool.Contains(temp))
        {
            Pool.Add(temp);
        }
    }

    // Frees the contents; the texture starts blank when used again.
    public void Release() => Array.Clear(Pixels, 0, Pixels.Length);
}

public sealed class Sprite : Object
{
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
}

public static class Graphics
{
    public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder,
        int topBorder, int bottomBorder, Color color, Material mat)
    {
    }

    // Copies the source into dest, resampled to its size; dest becomes the active target.
    public static void Blit(Texture source, RenderTexture dest)
    {
        RenderTexture.active = dest;
        for (int y = 0; y < dest.height; y++)
        {
            for (int x = 0; x < dest.width; x++)
            {
                dest.Pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
            }
        }
    }

    // A material's shader would have to run, and nothing runs shaders here: dest is left as it is.
    public static void Blit(Texture source, RenderTexture dest, Material mat)
    {
        RenderTexture.active = dest;
    }
}

public static class GL
{
    public static bool sRGBWrite { get; set; }

    // Clears the active render texture's colour; the screen has no pixels here.
    public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
    {
        if (clearColor && RenderTexture.active != null)
        {
            Array.Fill(RenderTexture.active.Pixels, backgroundColor);
        }
    }
}

public static class SystemInfo
{
    public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
}

public static class QualitySettings
{
    public static ColorSpace activeColorSpace => ColorSpace.Linear;
}
