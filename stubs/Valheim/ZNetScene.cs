// Stand-in for the game's networked scene: the prefab registry (ZNetScene) and each placed object's link to its world data (ZNetView).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    // A placed copy gets its world data, keyed by the prefab's name ("X(Clone)" counts as "X").
    private void Awake()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }

        string prefab = gameObject.name;
        int clone = prefab.IndexOf("(Clone)");
        if (clone >= 0)
        {
            prefab = prefab.Substring(0, clone);
        }
        m_zdo = ZDOMan.instance.CreateNewZDO(prefab.GetStableHashCode(), transform.position, transform.rotation);
    }

    // The owner keeps the world data where the object is.
    private void Update()
    {
        if (IsValid() && IsOwner())
        {
            m_zdo.m_position = transform.position;
            m_zdo.m_rotation = transform.rotation;
        }
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_prefabs = new List<GameObject>(WorldContent.Prefabs);
        foreach (GameObject prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name)
    {
        return m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null;
    }

    // Removes a placed object together with its world data.
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && ZDOMan.instance != null)
        {
            ZDOMan.instance.DestroyZDO(view.GetZDO());
        }
        Object.Destroy(go);
    }
}
