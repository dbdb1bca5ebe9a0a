// Stand-in for the Unity engine (UnityEngine): the host's side of assets, for the game stand-in, the start and tests.
using UnityEngine.Rendering;

namespace UnityEngine;

public static partial class Simulation
{
    // A shader Shader.Find finds by its name; registering a name again replaces the old one.
    public static Shader RegisterShader(string name, params (string name, ShaderPropertyType type)[] properties)
    {
        Shader shader = new Shader(name, properties) { hideFlags = HideFlags.HideAndDontSave };
        Shader.Registered[name] = shader;
        return shader;
    }

    // A font that has exactly the given characters.
    public static Font CreateFont(string name, string characters) =>
        new Font(name, characters) { hideFlags = HideFlags.HideAndDontSave };
}
