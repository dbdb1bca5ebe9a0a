// Stand-in for the game's input layer (ZInput), its follow camera (GameCamera), the pause menu (Menu) and the game settings (Game).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Game
{
    public static bool m_noMap;
}

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.GetAxis("Mouse ScrollWheel");
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Zooms with the wheel, then sits behind and above the player, looking at its head.
    private void LateUpdate()
    {
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * 10f, 1f, 10f);
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        Vector3 head = player.transform.position + Vector3.up * 1.8f;
        transform.position = head - player.transform.forward * m_distance + Vector3.up * (m_distance * 0.3f);
        transform.rotation = Quaternion.LookRotation(head - transform.position);
    }
}

public class Menu : MonoBehaviour
{
    private bool m_open;

    // Escape toggles the pause menu, only while the player takes input.
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (ZInput.GetKeyDown(KeyCode.Escape) && player != null && player.TakeInput())
        {
            m_open = !m_open;
            Console.WriteLine(m_open ? "Pause menu opened" : "Pause menu closed");
        }
    }
}
