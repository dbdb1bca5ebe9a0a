// Stand-in for the game's world start and end: the objects of a world that this process hosts (server and local player in one).
using UnityEngine;

public static class WorldBoot
{
    // Builds the world's objects; frames are stepped by the caller.
    public static void Start(bool noMap)
    {
        WorldContent.Ensure();
        Game.m_noMap = noMap;
        new GameObject("_NetworkRoot").AddComponent<ZNet>();
        new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        if (!noMap)
        {
            new GameObject("_Minimap").AddComponent<Minimap>();
        }
        new GameObject("_GameCamera").AddComponent<GameCamera>();
        new GameObject("_Menu").AddComponent<Menu>();
        new GameObject("Player") { layer = 9 }.AddComponent<Player>();
    }

    // Destroys every object of the world; the content made at the first start stays.
    public static void End()
    {
        Simulation.UnloadScene();
    }
}
