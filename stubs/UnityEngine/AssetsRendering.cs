// Stand-in for the Unity engine (UnityEngine.Rendering): the rendering enums, with the engine's values.
namespace UnityEngine.Rendering;

public enum ShaderPropertyType
{
    Color = 0,
    Vector = 1,
    Float = 2,
    Range = 3,
    Texture = 4
}

public enum ShadowCastingMode
{
    Off = 0,
    On = 1
}

public enum IndexFormat
{
    UInt16 = 0,
    UInt32 = 1
}

public enum GraphicsDeviceType
{
    Null = 4
}
