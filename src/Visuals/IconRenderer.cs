using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace MasterPortal.Visuals;

// Renders a piece's icon from its own model: a throwaway copy of the model is placed on a
// free layer in a studio far from the world, photographed from in front by a camera that
// sees only that layer, and handed back as a Sprite. Everything created here is destroyed
// again before returning.
internal static class IconRenderer
{
    private const int Size = 128;
    private const float FieldOfView = 30f;

    /// <summary>
    /// The studio sits 5000 units up, away from world geometry, and the culling mask also limits
    /// the camera to the icon layer.
    /// </summary>
    private static readonly Vector3 StudioPosition = new(0f, 5000, 0f);

    internal static Sprite Render(GameObject prefab, string modelChild)
    {
        // Without a graphics device there is nothing to render with; the caller falls back.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return null;
        }

        Transform source = prefab.transform.Find(modelChild);

        int layer = FreeLayer();

        if (source == null || layer < 0)
        {
            return null;
        }

        GameObject copy = null;
        GameObject cameraObject = null;
        GameObject lightObject = null;
        RenderTexture target = null;

        // The active render target is restored in finally, because ReadPixels needs this texture
        // made active and the caller's target must not stay changed.
        RenderTexture previous = RenderTexture.active;

        try
        {
            copy = UnityEngine.Object.Instantiate(source.gameObject, StudioPosition, Quaternion.identity);

            // Colliders are removed at once with DestroyImmediate so the copy does not act
            // physically during the frame it exists.
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
            }

            // Only enabled renderers count toward the framing bounds, so hidden parts do not widen
            // the shot.
            Renderer[] renderers = copy.GetComponentsInChildren<Renderer>(true)
                .Where(r => r.enabled)
                .ToArray();

            if (renderers.Length == 0)
            {
                return null;
            }

            Bounds bounds = renderers[0].bounds;
            foreach (Renderer r in renderers.Skip(1))
            {
                bounds.Encapsulate(r.bounds);
            }

            target = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32)
            {
                antiAliasing = 4
            };

            cameraObject = new GameObject("MasterPortal_IconCamera");

            Camera camera = cameraObject.AddComponent<Camera>();
            camera.enabled = false; // rendered by hand, once, in the studio
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            camera.cullingMask = 1 << layer;
            camera.fieldOfView = FieldOfView;
            camera.targetTexture = target;

            // From in front and a little above.
            Vector3 direction = Quaternion.Euler(12f, 155f, 0f) * Vector3.forward;
            // This is the distance at which a sphere around the bounds fits within the vertical
            // field of view. A 30 degree view gives extents divided by sin 15°, about 3.9 times
            // the extents.
            float distance = bounds.extents.magnitude / Mathf.Sin(Mathf.Deg2Rad * FieldOfView / 2f);

            camera.transform.position = bounds.center - direction * distance;
            camera.transform.rotation = Quaternion.LookRotation(direction);
            // The clip planes bracket the model by twice its extents on each side. The near plane
            // is kept at 0.05 or more so it never falls to zero or below.
            camera.nearClipPlane =
                Mathf.Max(0.05f, distance - bounds.extents.magnitude * 2f);
            camera.farClipPlane =
                distance + bounds.extents.magnitude * 2f;

            lightObject = new GameObject("MasterPortal_IconLight");

            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.3f;
            // The light's culling mask is limited to the studio layer, so it lights only the copy.
            light.cullingMask = 1 << layer;
            light.transform.rotation = Quaternion.Euler(35f, 120f, 0f);

            camera.Render();

            RenderTexture.active = target;

            Texture2D texture = new(Size, Size, TextureFormat.RGBA32, false)
            {
                name = prefab.name + "_icon"
            };
            texture.ReadPixels(new Rect(0f, 0f, Size, Size), 0, 0);
            texture.Apply();

            // A blank capture, for example from a failed render, is discarded so the caller keeps
            // its own icon.
            if (!HasContent(texture))
            {
                MasterPortalPlugin.Log.LogWarning(
                    $"Icon for '{prefab.name}' came out empty: keeping the vanilla icon.");
                UnityEngine.Object.Destroy(texture);
                return null;
            }

            // On success the texture outlives this method and belongs to the returned sprite;
            // everything else is torn down in finally.
            return Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
        }
        catch (Exception e)
        {
            MasterPortalPlugin.Log.LogWarning(
                $"Icon for '{prefab.name}' not rendered: {e.Message}");
            return null;
        }
        finally
        {
            RenderTexture.active = previous;

            if (copy != null)
            {
                UnityEngine.Object.Destroy(copy);
            }
            if (cameraObject != null)
            {
                UnityEngine.Object.Destroy(cameraObject);
            }
            if (lightObject != null)
            {
                UnityEngine.Object.Destroy(lightObject);
            }
            if (target != null)
            {
                // Release frees the GPU memory at once; Destroy then drops the object itself.
                target.Release();
                UnityEngine.Object.Destroy(target);
            }
        }
    }

    // The highest user layer (8-31) that has no name, or -1 if all are taken.
    private static int FreeLayer() =>
        Enumerable.Range(8, 32 - 8)
            .Reverse()
            .Where(layer => string.IsNullOrEmpty(LayerMask.LayerToName(layer)))
            .Cast<int?>()
            .FirstOrDefault() ?? -1;

    // A lit model in front of void has far more than 327 pixels that are not clear.
    private static bool HasContent(Texture2D texture) =>
        texture.GetPixels32().Count(p => p.a > ContentAlpha) > ContentPixels;

    /// <summary>
    /// A pixel counts as content only above this alpha, so faint edge fringes from antialiasing are
    /// ignored.
    /// </summary>
    private const byte ContentAlpha = 16;
    private const int ContentPixels = 327;
}
