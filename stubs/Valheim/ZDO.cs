// Stand-in for the game's world data: object ids (ZDOID), world objects (ZDO), their manager and the stable string hash.
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same string gives the same hash in every process.
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in s)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

public struct ZDOID
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;

    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);

    public override bool Equals(object obj) => obj is ZDOID other && this == other;

    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
}

public class ZDO
{
    public ZDOID m_uid;
    internal bool m_valid = true;
    internal int m_prefab;
    internal Vector3 m_position;
    internal Quaternion m_rotation;
    private long m_owner;
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

    public bool IsValid() => m_valid;

    public int GetPrefab() => m_prefab;

    public Vector3 GetPosition() => m_position;

    public Quaternion GetRotation() => m_rotation;

    public string GetString(string key, string defaultValue = "")
    {
        return m_strings.TryGetValue(key, out string value) ? value : defaultValue;
    }

    public void Set(string key, string value)
    {
        m_strings[key] = value;
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
}

public class ZDOMan
{
    // Scanned per call of the iterative lookup, so a big world is searched over several frames.
    private const int ScanPerCall = 32;

    // One session per process; the world's objects are created under it.
    private static readonly long s_sessionID = 1000001L;

    public static ZDOMan instance;

    private readonly List<ZDO> m_objects = new List<ZDO>();
    private uint m_nextID = 1;

    public ZDOMan()
    {
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    internal ZDO CreateNewZDO(int prefab, Vector3 position, Quaternion rotation)
    {
        var zdo = new ZDO
        {
            m_uid = new ZDOID(s_sessionID, m_nextID++),
            m_prefab = prefab,
            m_position = position,
            m_rotation = rotation
        };
        zdo.SetOwner(s_sessionID);
        m_objects.Add(zdo);
        return zdo;
    }

    internal void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objects.Remove(zdo);
    }

    // Adds the ZDOs of that prefab among the next few from index; true once the end is reached.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> list, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        int end = System.Math.Min(index + ScanPerCall, m_objects.Count);
        for (; index < end; index++)
        {
            if (m_objects[index].GetPrefab() == hash)
            {
                list.Add(m_objects[index]);
            }
        }
        return index >= m_objects.Count;
    }
}
