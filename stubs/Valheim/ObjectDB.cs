// Stand-in for the game's items and build pieces: the item database (ObjectDB), items (ItemDrop), build tables (PieceTable) and pieces (Piece).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    // Fills the items, and gives the hammer its vanilla piece list again (the previous world may have added to it).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_items = new List<GameObject>(WorldContent.Items);
        WorldContent.HammerTable.m_pieces = new List<GameObject>(WorldContent.HammerPieces);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(item => item != null && item.name == name);
    }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public bool m_teleportable = true;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public bool m_clipGround;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
}
