// Stand-in for the Unity engine (UnityEngine): shaders, materials and property blocks, which keep their values.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Shader : Object
{
    private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
    internal static readonly Dictionary<string, Shader> Registered = new Dictionary<string, Shader>();

    private readonly (string name, ShaderPropertyType type)[] _properties;

    internal Shader(string name, (string name, ShaderPropertyType type)[] properties)
    {
        this.name = name;
        _properties = properties;
    }

    // The engine's own shader.
    static Shader()
    {
        Simulation.RegisterShader("Sprites/Default",
            ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color));
    }

    /// <summary>
    /// Only shaders passed to Simulation.RegisterShader are found here, while Unity also finds its
    /// built-in and included shaders.
    /// </summary>
    public static Shader Find(string name) => Registered.TryGetValue(name, out Shader shader) ? shader : null;

    // The same name always gives the same id.
    public static int PropertyToID(string name)
    {
        if (!Ids.TryGetValue(name, out int id))
        {
            id = Ids.Count + 1;
            Ids[name] = id;
        }
        return id;
    }

    /// <summary>
    /// True here only for the shader registered under this name, not by whether a graphics device
    /// can run it as in Unity.
    /// </summary>
    public bool isSupported => Find(name) == this;

    public int GetPropertyCount() => _properties.Length;
    public string GetPropertyName(int index) => _properties[index].name;
    public ShaderPropertyType GetPropertyType(int index) => _properties[index].type;

    internal bool Declares(int id) => _properties.Any(p => PropertyToID(p.name) == id);
}

public sealed class Material : Object
{
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");

    private Dictionary<int, Color> _colors = new Dictionary<int, Color>();
    private Dictionary<int, float> _floats = new Dictionary<int, float>();
    private Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();
    private Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
    private List<string> _keywords = new List<string>();

    public Material(Shader shader)
    {
        this.shader = shader;
    }

    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        renderQueue = source.renderQueue;
        CopyPropertiesFromMaterial(source);
    }

    public Shader shader { get; set; }
    /// <summary>
    /// A fixed 2000 here whatever the shader, while Unity reports the shader's own queue until one
    /// is set.
    /// </summary>
    public int renderQueue { get; set; } = 2000;

    public Texture mainTexture
    {
        set => SetTexture(MainTex, value);
    }

    public string[] shaderKeywords => _keywords.ToArray();

    // Answered from the shader's property list, whatever values were set.
    public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
    public bool HasProperty(int nameID) => shader != null && shader.Declares(nameID);

    public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
    public void SetColor(int nameID, Color value) => _colors[nameID] = value;
    public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color value) ? value : default;

    public void SetFloat(string name, float value) => _floats[Shader.PropertyToID(name)] = value;
    public float GetFloat(string name) => _floats.TryGetValue(Shader.PropertyToID(name), out float value) ? value : 0f;

    public void SetVector(string name, Vector4 value) => _vectors[Shader.PropertyToID(name)] = value;
    public Vector4 GetVector(string name) =>
        _vectors.TryGetValue(Shader.PropertyToID(name), out Vector4 value) ? value : default;

    public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
    public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;
    public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out Texture value) ? value : null;

    // Scale and offset live in the texture's "_ST" vector: scale in x and y, offset in z and w.
    public void SetTextureScale(string name, Vector2 value)
    {
        Vector4 st = TextureST(name);
        SetVector(name + "_ST", new Vector4(value.x, value.y, st.z, st.w));
    }

    public void SetTextureOffset(string name, Vector2 value)
    {
        Vector4 st = TextureST(name);
        SetVector(name + "_ST", new Vector4(st.x, st.y, value.x, value.y));
    }

    private Vector4 TextureST(string name) =>
        _vectors.TryGetValue(Shader.PropertyToID(name + "_ST"), out Vector4 st) ? st : new Vector4(1f, 1f, 0f, 0f);

    public void EnableKeyword(string keyword)
    {
        if (!_keywords.Contains(keyword))
        {
            _keywords.Add(keyword);
        }
    }

    public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

    // Values and keywords; the shader, name and render queue stay.
    public void CopyPropertiesFromMaterial(Material source)
    {
        _colors = new Dictionary<int, Color>(source._colors);
        _floats = new Dictionary<int, float>(source._floats);
        _vectors = new Dictionary<int, Vector4>(source._vectors);
        _textures = new Dictionary<int, Texture>(source._textures);
        _keywords = new List<string>(source._keywords);
    }
}

public sealed class MaterialPropertyBlock
{
    private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
    private readonly Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();

    public void Clear()
    {
        _colors.Clear();
        _vectors.Clear();
    }

    public void SetColor(int nameID, Color value) => _colors[nameID] = value;
    public void SetVector(int nameID, Vector4 value) => _vectors[nameID] = value;

    // Unset values read as zero, so the effect on a renderer can be inspected.
    public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color value) ? value : default;

    // For Renderer.SetPropertyBlock / GetPropertyBlock, which copy values since callers reuse
    // and clear their block.
    internal void CopyTo(MaterialPropertyBlock target)
    {
        target.Clear();
        foreach (KeyValuePair<int, Color> entry in _colors)
        {
            target._colors[entry.Key] = entry.Value;
        }
        foreach (KeyValuePair<int, Vector4> entry in _vectors)
        {
            target._vectors[entry.Key] = entry.Value;
        }
    }
}
