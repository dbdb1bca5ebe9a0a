using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace MasterPortal
{
    // Shows the game's own map, drawn through the game's own map shader, in a window with its own
    // pan and zoom.
    //
    // The shader material is private to Minimap, so it is read through a field reference and copied.
    internal sealed class PortalMap
    {
        private const float MinSpanMeters = 250f;
        private const float FitPadding = 1.35f;

        private static readonly AccessTools.FieldRef<Minimap, Material> LargeMaterial =
            AccessTools.FieldRefAccess<Minimap, Material>("m_mapLargeShader");

        private Vector2 _center = new Vector2(0.5f, 0.5f);
        private float _span = 0.05f;

        private Material _material;
        private Material _source;

        private static bool _diagnosed;
        // Whether sRGB writes were on when the window first drew the map.
        private static bool? _srgbWriteInGui;

        internal static bool Available =>
            !Game.m_noMap && Minimap.instance != null && Minimap.instance.m_mapTexture != null;

        private static float WorldSize => Minimap.instance.m_textureSize * Minimap.instance.m_pixelSize;
        /// <summary>
        /// The lower bound 0.002 keeps a very large world zoomable; the upper bound 1 keeps a small
        /// world from needing more than its whole map.
        /// </summary>
        private float MinSpan => Mathf.Clamp(MinSpanMeters / WorldSize, 0.002f, 1f);

        internal float MetersPerUnit(Rect rect) => (_span * WorldSize) / rect.height;

        // Frames a set of world positions, never narrower than the requested span.
        internal void Fit(Rect rect, Vector3 origin, IEnumerable<Vector3> points, float minMeters)
        {
            // The bounds start at origin, so it is always inside the framed area even when points
            // is empty.
            var lo = WorldToUv(origin);
            var hi = lo;
            foreach (var p in points)
            {
                var uv = WorldToUv(p);
                lo = Vector2.Min(lo, uv);
                hi = Vector2.Max(hi, uv);
            }

            var aspect = rect.width / Mathf.Max(1f, rect.height);
            // Padding of 1.35 leaves room around the outermost points; a single point gives zero
            // extent, so minMeters then sets the span.
            var extent = (hi - lo) * FitPadding;
            _center = (lo + hi) * 0.5f;
            // The span must cover the height and, divided by the aspect, the width; a 0.2 wide box
            // in a window twice as wide as tall needs only a span of 0.1.
            _span = Mathf.Max(extent.y, extent.x / aspect, minMeters / WorldSize);
            Clamp();
        }

        // Zooms towards or away from a screen position, keeping the point under it in place.
        internal void Zoom(Rect rect, Vector2 pivot, float factor)
        {
            var anchor = GuiToUv(rect, pivot);
            _span = Mathf.Clamp(_span * factor, MinSpan, 1f);
            var now = GuiToUv(rect, pivot);
            // Whatever the new span moves away from the pivot is added back to the centre, so the
            // pivot stays on the same spot of the map.
            _center += anchor - now;
            Clamp();
        }

        internal void Pan(Rect rect, Vector2 guiDelta)
        {
            var perPixel = _span / rect.height;
            // GUI y grows downwards while map y grows upwards, so the vertical delta keeps its
            // sign and the horizontal one is negated.
            _center += new Vector2(-guiDelta.x * perPixel, guiDelta.y * perPixel);
            Clamp();
        }

        /// <summary>
        /// The span stays between about 250 metres and the whole map; the centre stays on the map,
        /// though the view edges may still go past it.
        /// </summary>
        private void Clamp()
        {
            _span = Mathf.Clamp(_span, MinSpan, 1f);
            _center.x = Mathf.Clamp01(_center.x);
            _center.y = Mathf.Clamp01(_center.y);
        }

        private Rect UvRect(Rect rect)
        {
            // Width in map units follows the window shape, so only the height equals the span.
            var width = (_span * rect.width) / Mathf.Max(1f, rect.height);
            return new Rect(_center.x - width / 2, _center.y - _span / 2, width, _span);
        }

        private static Vector2 WorldToUv(Vector3 p)
        {
            var size = WorldSize;
            // World origin lies at the middle of the map, so 0 maps to 0.5 on each axis.
            return new Vector2(p.x / size + 0.5f, p.z / size + 0.5f);
        }

        // Window pixels, origin top left.
        internal Vector2 WorldToGui(Rect rect, Vector3 p)
        {
            var uv = WorldToUv(p);
            var view = UvRect(rect);
            return new Vector2(
                (uv.x - view.xMin) / view.width * rect.width,
                (1f - (uv.y - view.yMin) / view.height) * rect.height);
        }

        private Vector2 GuiToUv(Rect rect, Vector2 gui)
        {
            var view = UvRect(rect);
            return new Vector2(
                view.xMin + (gui.x / rect.width) * view.width,
                view.yMin + (1f - gui.y / rect.height) * view.height);
        }

        // -- drawing ----------------------------------------------------------------------------------

        // The game's shader decides what is drawn, so it has to run here; without it the plain map
        // texture is drawn.
        internal void Draw(Rect rect, float scale)
        {
            var minimap = Minimap.instance;
            var view = UvRect(rect);
            var mat = PrepareMaterial(minimap, view);
            Texture texture = minimap.m_mapTexture;
            if (mat == null)
            {
                GUI.DrawTextureWithTexCoords(rect, texture, view);
                return;
            }

            // The GUI matrix is replaced by the identity and the rectangle scaled by hand, so the
            // shader is given true pixels.
            var matrix = GUI.matrix;
            // Graphics.DrawTexture takes screen pixels, while GUI rectangles are in scaled GUI
            // units; a scale of 2 turns a 100 by 50 rect at (10, 20) into 200 by 100 at (20, 40).
            GUI.matrix = Matrix4x4.identity;
            var drawRect = new Rect(rect.x * scale, rect.y * scale, rect.width * scale, rect.height * scale);
            var srgb = GL.sRGBWrite;
            // Only the first value seen is kept, so the log reports the state before this window
            // ever changed it.
            _srgbWriteInGui = _srgbWriteInGui ?? srgb;
            // sRGB writes follow the active colour space while the map is drawn.
            GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear;
            Graphics.DrawTexture(drawRect, texture, view, 0, 0, 0, 0, Color.white, mat);
            // Both the sRGB flag and the GUI matrix are put back, or every later OnGUI draw in the
            // frame would use the wrong space or scale.
            GL.sRGBWrite = srgb;
            GUI.matrix = matrix;
        }

        private Material PrepareMaterial(Minimap minimap, Rect view)
        {
            Material source;
            try
            {
                // A missing field throws from the reference, which counts as no material and falls
                // back to the plain texture.
                source = LargeMaterial(minimap);
            }
            catch
            {
                source = null;
            }

            if (source == null || source.shader == null || !source.shader.isSupported)
            {
                return null;
            }

            // A new copy is made only when Minimap hands out a different material; otherwise the
            // existing copy is refreshed, so the game's own material is never altered.
            if (_material == null || _source != source)
            {
                _material = new Material(source)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                _source = source;
            }
            else
            {
                // Properties are copied on every frame, so changes the game makes to its material
                // reach this copy before the view values below overwrite it.
                _material.CopyPropertiesFromMaterial(source);
            }

            // The shader is given the view's zoom, pixel size and centre in world space.
            Vector3 center = new Vector3(
                (view.center.x - 0.5f) * WorldSize,
                0f,
                (view.center.y - 0.5f) * WorldSize);
            _material.SetFloat("_zoom", view.height);
            // The texture view's height is the fraction of the map shown, so a view of 0.05 gives
            // 4000 here and a full view gives 200.
            _material.SetFloat("_pixelSize", 200f / view.height);
            _material.SetVector("_mapCenter", center);
            return _material;
        }

        // Reports what the map material actually is, once, so a look that does not match can be
        // traced to a setting instead of guessed at.
        internal void Diagnose()
        {
            if (_diagnosed || _material == null || Minimap.instance == null)
            {
                return;
            }

            // Set before the work, so a failing report is not retried every frame.
            _diagnosed = true;
            try
            {
                var shader = _material.shader;
                var report = new StringBuilder();
                report.Append($"Map shader '{shader.name}', queue {_material.renderQueue}, " +
                              $"color space {QualitySettings.activeColorSpace}, " +
                              $"sRGB write in OnGUI {(_srgbWriteInGui.HasValue ? _srgbWriteInGui.Value.ToString() : "?")}.");
                for (var i = 0; i < shader.GetPropertyCount(); i++)
                {
                    var name = shader.GetPropertyName(i);
                    var type = shader.GetPropertyType(i);
                    string value;
                    switch (type)
                    {
                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range:
                            value = _material.GetFloat(name).ToString("0.###");
                            break;
                        case ShaderPropertyType.Color:
                            value = _material.GetColor(name).ToString();
                            break;
                        case ShaderPropertyType.Vector:
                            value = _material.GetVector(name).ToString();
                            break;
                        default:
                            {
                                var texture = _material.GetTexture(name);
                                value = texture != null ? texture.name : "none";
                                break;
                            }
                    }

                    report.Append($"\n  {name} ({type}) = {value}");
                }

                var source = Minimap.instance.m_mapTexture;
                report.Append($"\n  average biome texture: {Average(source, null)}");
                report.Append($"\n  average shader output: {Average(source, _material)}");
                MasterPortalPlugin.Log.LogInfo(report.ToString());
            }
            catch (Exception e)
            {
                MasterPortalPlugin.Log.LogWarning($"Map diagnostics failed: {e.Message}");
            }
        }

        // Average of the texture, optionally run through the material, so the log shows whether the
        // shader is doing anything and what it does to the data.
        private static Color Average(Texture source, Material material)
        {
            const int size = 32;
            var temp = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32);
            var previous = RenderTexture.active;
            try
            {
                RenderTexture.active = temp;
                // The temporary texture may hold old contents, so it is cleared before the blit.
                GL.Clear(true, true, new Color(0f, 0f, 0f, 0f));
                if (material != null)
                {
                    Graphics.Blit(source, temp, material);
                }
                else
                {
                    Graphics.Blit(source, temp);
                }

                var copy = new Texture2D(size, size, TextureFormat.RGBA32, false);
                // Blit may change the active target, so it is set again before reading pixels
                // back.
                RenderTexture.active = temp;
                copy.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                copy.Apply();
                var sum = new Color(0f, 0f, 0f, 0f);
                foreach (var pixel in copy.GetPixels())
                {
                    sum += pixel;
                }

                UnityEngine.Object.Destroy(copy);
                // Dividing by 1024 pixels gives the mean colour, alpha included.
                return sum / (size * size);
            }
            finally
            {
                // The caller's render target is restored and the temporary freed even when reading
                // fails.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temp);
            }
        }

        internal void Dispose()
        {
            if (_material != null)
            {
                UnityEngine.Object.Destroy(_material);
                _material = null;
                // Clearing the source too forces a fresh copy if drawing starts again.
                _source = null;
            }
        }
    }
}
