// Stand-in for the game's map (Minimap): a biome colour texture of the world and the large map's material.
using System;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    private static readonly Color Water = new Color(0.16f, 0.3f, 0.45f);
    private static readonly Color Meadows = new Color(0.45f, 0.6f, 0.25f);
    private static readonly Color BlackForest = new Color(0.2f, 0.33f, 0.18f);
    private static readonly Color Swamp = new Color(0.4f, 0.32f, 0.22f);
    private static readonly Color Mountain = new Color(0.9f, 0.9f, 0.92f);

    public static Minimap instance;

    public Texture2D m_mapTexture;
    public int m_textureSize = 256;
    // Metres per texture pixel.
    public float m_pixelSize = 64f;

    private Material m_mapLargeShader;

    private void Awake()
    {
        instance = this;
        m_mapTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RGBA32, false)
        {
            name = "MapTexture",
            wrapMode = TextureWrapMode.Clamp
        };
        // The biomes come from fixed waves in this stub, unlike the game, which draws the map from
        // its world generator.
        m_mapTexture.SetPixels(Biomes(m_textureSize));
        m_mapTexture.Apply();

        m_mapLargeShader = new Material(WorldContent.MapShader) { name = "MapLarge" };
        m_mapLargeShader.SetTexture("_MainTex", m_mapTexture);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
        Destroy(m_mapTexture);
        Destroy(m_mapLargeShader);
    }

    // A round island in the sea, its land banded into biomes by a few waves.
    private static Color[] Biomes(int size)
    {
        var pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float u = x * 2f / size - 1f;
                float v = y * 2f / size - 1f;
                float wave = MathF.Sin(x * 0.09f) * MathF.Cos(y * 0.07f) + MathF.Sin((x + y) * 0.031f);
                pixels[y * size + x] = u * u + v * v > 0.85f ? Water
                    : wave > 1.1f ? Mountain
                    : wave > 0.3f ? BlackForest
                    : wave < -1.1f ? Swamp
                    : Meadows;
            }
        }
        return pixels;
    }
}
