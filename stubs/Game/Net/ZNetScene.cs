// Stand-in for the game's ZNetScene (prefabs by hash and the live object of each ZDO), written from the plug-in's calls.
// Each frame it instantiates the prefab of every ZDO that has no object yet (objects made on other peers).

using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();
    private readonly HashSet<ZDOID> m_failed = new HashSet<ZDOID>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(int hash)
    {
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null && prefab.name.GetStableHashCode() == hash) return prefab;
        return null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject FindInstance(ZDOID id)
    {
        return m_instances.TryGetValue(id, out ZNetView view) && view != null ? view.gameObject : null;
    }

    public GameObject FindInstance(ZDO zdo) => zdo == null ? null : FindInstance(zdo.m_uid);


    /// <summary>Destroys the object and its ZDO (on every peer).</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (view != null) view.ResetZDO();
        if (zdo != null) ZDOMan.instance?.DestroyZDO(zdo);
        Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo.m_uid] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo.m_uid, out ZNetView known) && ReferenceEquals(known, view)) m_instances.Remove(zdo.m_uid);
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        m_failed.Remove(zdo.m_uid);
        if (!m_instances.TryGetValue(zdo.m_uid, out ZNetView view)) return;
        m_instances.Remove(zdo.m_uid);
        if (view == null) return;
        view.ResetZDO();
        Object.Destroy(view.gameObject);
    }

    private void Update()
    {
        if (ZDOMan.instance == null) return;
        // Every ZDO gets an object here, however far away it is; the game's ZNetScene creates
        // objects only for ZDOs in the sectors around the local reference position and removes
        // them again once they leave that range.
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (m_instances.ContainsKey(zdo.m_uid) || m_failed.Contains(zdo.m_uid)) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            ZNetView.s_initZDO = zdo;
            GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
            ZNetView.s_initZDO = null;
            if (!m_instances.ContainsKey(zdo.m_uid))
            {
                m_failed.Add(zdo.m_uid);
                Object.Destroy(go);
            }
        }
    }

    // Leaving the world: every networked object goes.
    internal void Shutdown()
    {
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
            if (view != null) Object.Destroy(view.gameObject);
        m_instances.Clear();
        if (instance == this) instance = null;
    }
}
