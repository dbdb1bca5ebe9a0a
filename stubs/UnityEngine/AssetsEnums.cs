// Stand-in for the Unity engine (UnityEngine): the enums of assets, GUI text and lights, with the engine's values.
namespace UnityEngine;

public enum HideFlags
{
    HideAndDontSave = 61
}

public enum TextureFormat
{
    RGBA32 = 4
}

public enum RenderTextureFormat
{
    ARGB32 = 0
}

public enum TextureWrapMode
{
    Repeat = 0,
    Clamp = 1
}

public enum FilterMode
{
    Point = 0,
    Bilinear = 1
}

public enum ColorSpace
{
    Linear = 1
}

public enum ScaleMode
{
    StretchToFill = 0
}

public enum FontStyle
{
    Normal = 0,
    Bold = 1
}

public enum TextAnchor
{
    UpperLeft = 0,
    MiddleLeft = 3,
    MiddleCenter = 4,
    MiddleRight = 5
}

public enum TextClipping
{
    Clip = 1
}

public enum CameraClearFlags
{
    SolidColor = 2
}

public enum LightType
{
    Directional = 1
}
