// Stand-in for the Unity engine (UnityEngine): fonts, which know the characters they have.
namespace UnityEngine;

public sealed class Font : Object
{
    private readonly string _characters;

    internal Font(string name, string characters)
    {
        this.name = name;
        _characters = characters ?? string.Empty;
    }

    public bool HasCharacter(char c) => _characters.IndexOf(c) >= 0;

    // Glyphs are rasterised on demand by GetCharacterInfo, so there is nothing to prepare.
    public void RequestCharactersInTexture(string characters, int size)
    {
    }

    // A character the font has advances a little over half the size (16 when size is 0).
    public bool GetCharacterInfo(char ch, out CharacterInfo info, int size)
    {
        info = default;
        if (!HasCharacter(ch))
        {
            return false;
        }
        info.advance = Mathf.Max(1, Mathf.RoundToInt((size > 0 ? size : 16) * 0.55f));
        return true;
    }
}

public struct CharacterInfo
{
    public int advance;
}
