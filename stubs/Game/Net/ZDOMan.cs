// Stand-in for the game's ZDOMan (holds the world's ZDOs), written from the plug-in's calls.
// Ids are this session's id plus a counter. Changed ZDOs go to the server at the end of each frame
// (ZNet.LateUpdate) and from the server to every other peer; destroys go the same way.

using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    private static readonly long s_sessionID = NewSessionID();
    private static uint s_nextID;

    public Action<ZDO> m_onZDODestroyed;

    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private readonly HashSet<ZDO> m_changed = new HashSet<ZDO>();
    private readonly HashSet<ZDOID> m_destroyed = new HashSet<ZDOID>();

    private static long NewSessionID()
    {
        Random random = new Random();
        long id = 0L;
        while (id == 0L) id = random.NextInt64(1L, long.MaxValue);
        return id;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(s_sessionID, ++s_nextID));
        m_objects[zdo.m_uid] = zdo;
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        zdo.SetPosition(position);
        MarkChanged(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public List<ZDO> GetAllZDOs() => new List<ZDO>(m_objects.Values);

    public void DestroyZDO(ZDO zdo)
    {
        Destroy(zdo, null);
    }

    internal void MarkChanged(ZDO zdo)
    {
        if (zdo.m_valid && m_objects.ContainsKey(zdo.m_uid)) m_changed.Add(zdo);
    }

    // Removes the ZDO and its instance, tells the other peers (all but the one it came from), and on the
    // server raises m_onZDODestroyed.
    private void Destroy(ZDO zdo, ZNetPeer from)
    {
        if (zdo == null || !m_objects.Remove(zdo.m_uid)) return;
        zdo.m_valid = false;
        m_changed.Remove(zdo);
        m_destroyed.Add(zdo.m_uid);
        ZNetScene.instance?.OnZDODestroyed(zdo);

        ZNet net = ZNet.instance;
        if (net != null)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(zdo.m_uid);
            net.SendToOthers("ZDODestroy", pkg, from);
        }
        if (net == null || net.IsServer()) m_onZDODestroyed?.Invoke(zdo);
    }

    // Sends the ZDOs changed since the last call.
    internal void SendChanges(ZNet net)
    {
        if (m_changed.Count == 0) return;
        List<ZDO> changed = new List<ZDO>(m_changed);
        m_changed.Clear();
        if (!net.HasReadyPeers()) return;
        net.SendToOthers("ZDOData", Pack(changed), null);
    }

    internal void SendAllTo(ZNetPeer peer)
    {
        if (m_objects.Count > 0) peer.m_rpc.Invoke("ZDOData", Pack(m_objects.Values));
    }

    private static ZPackage Pack(IEnumerable<ZDO> zdos)
    {
        ZPackage pkg = new ZPackage();
        List<ZDO> list = new List<ZDO>(zdos);
        pkg.Write(list.Count);
        foreach (ZDO zdo in list) zdo.Serialize(pkg);
        return pkg;
    }

    internal void RPC_ZDOData(ZNet net, ZNetPeer from, ZPackage pkg)
    {
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            ZDOID id = pkg.ReadZDOID();
            ZDO zdo = GetZDO(id);
            if (zdo == null)
            {
                zdo = new ZDO(id);
                zdo.Deserialize(pkg);
                if (m_destroyed.Contains(id)) continue; // data for an object already gone
                m_objects[id] = zdo;
            }
            else
            {
                zdo.Deserialize(pkg);
                m_changed.Remove(zdo);
            }
        }
        if (net.IsServer())
        {
            pkg.SetPos(0);
            net.SendToOthers("ZDOData", pkg, from);
        }
    }

    internal void RPC_ZDODestroy(ZNetPeer from, ZPackage pkg)
    {
        ZDOID id = pkg.ReadZDOID();
        ZDO zdo = GetZDO(id);
        if (zdo != null) Destroy(zdo, from);
        else m_destroyed.Add(id);
    }

    // The server takes over what a leaving peer owned; its character goes away with it.
    internal void ReleasePeer(ZNetPeer peer, long serverUid)
    {
        Destroy(GetZDO(peer.m_characterID), null);
        foreach (ZDO zdo in GetAllZDOs())
            if (zdo.GetOwner() == peer.m_uid) zdo.SetOwner(serverUid);
    }
}
