// Stand-in for the game's player: characters (Humanoid, Player), the inventory and on-screen messages (MessageHud).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class MessageHud
{
    public enum MessageType
    {
        Center = 2
    }
}

public class Humanoid : MonoBehaviour
{
}

public class Inventory
{
    private readonly List<(ItemDrop item, int amount)> m_items = new List<(ItemDrop item, int amount)>();

    public bool AddItem(string prefabName, int amount)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (item == null || amount <= 0)
        {
            return false;
        }

        int index = m_items.FindIndex(e => e.item == item);
        if (index >= 0)
        {
            m_items[index] = (item, m_items[index].amount + amount);
        }
        else
        {
            m_items.Add((item, amount));
        }
        return true;
    }

    public bool IsTeleportable() => m_items.TrueForAll(e => e.item.m_itemData.m_shared.m_teleportable);
}

public class Player : Humanoid
{
    // A teleport keeps the player busy this long.
    private const float TeleportSeconds = 1f;

    public static Player m_localPlayer;

    public float m_health = 100f;

    private readonly Inventory m_inventory = new Inventory();
    private GameObject m_hovering;
    private float m_teleportEnd = float.NegativeInfinity;

    private void Awake()
    {
        m_localPlayer = this;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    // The use key acts on what the player looks at; the left button attacks.
    private void Update()
    {
        if (TakeInput() && ZInput.GetKeyDown(KeyCode.E) && m_hovering != null)
        {
            var interactable = m_hovering.GetComponentInParent<Interactable>();
            interactable?.Interact(this, false, false);
        }

        if (TakeInput() && Input.GetMouseButtonDown(0))
        {
            Console.WriteLine("Player attacks");
        }
    }

    /// <summary>
    /// Fixed to true in this stub, so every input check made through it passes; the game's own
    /// method returns false while a menu, chat or text box has focus.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;

    public bool IsDead() => m_health <= 0f;

    public bool IsTeleporting() => Time.time < m_teleportEnd;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting())
        {
            return false;
        }

        transform.position = pos;
        transform.rotation = rot;
        m_teleportEnd = Time.time + TeleportSeconds;
        Console.WriteLine(FormattableString.Invariant($"Player teleported to ({pos.x:0.0}, {pos.y:0.0}, {pos.z:0.0})"));
        return true;
    }

    public bool IsTeleportable() => m_inventory.IsTeleportable();

    /// <summary>
    /// The type is ignored here and the text goes to the console; the game shows it on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine("[Message] " + msg);
    }

    public Inventory GetInventory() => m_inventory;

    public void SetHover(GameObject go)
    {
        m_hovering = go;
    }
}
