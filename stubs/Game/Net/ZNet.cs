// Stand-in for the game's ZNet (the session: server or client, peers, world time), written from the plug-in's calls.
// One process is one game instance: single player, listen host (server with a local player, listening on
// 127.0.0.1:port), dedicated server (no local player), or client of a server on 127.0.0.1:port.

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum Mode { SinglePlayer, ListenHost, Dedicated, Client }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public Vector3 m_position;
    }

    public static ZNet instance;

    private static readonly DateTime s_epoch = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private Mode m_mode;
    private int m_port;
    private string m_playerName = "";
    private ZDOID m_characterID = ZDOID.None;
    private TcpListener m_listener;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private List<PlayerInfo> m_serverPlayerList = new List<PlayerInfo>();
    private double m_timeOffset;
    private float m_nextPlayerList;
    private bool m_shutdown;

    /// <summary>The host's entry: starts a world in this process (see NET_API.md).</summary>
    public static ZNet StartWorld(Mode mode, int port = 0, string playerName = "")
    {
        if (instance != null) instance.Shutdown();
        ZDOMan.instance = new ZDOMan();
        GameObject go = new GameObject("_ZNet");
        ZNet net = go.AddComponent<ZNet>();
        net.m_mode = mode;
        net.m_port = port;
        net.m_playerName = playerName ?? "";
        instance = net;
        go.AddComponent<ZNetScene>();
        try
        {
            if (mode == Mode.Client)
            {
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Connect(IPAddress.Loopback, port);
                ZNetPeer server = net.AddPeer(socket);
                ZPackage hello = new ZPackage();
                hello.Write(ZDOMan.GetSessionID());
                hello.Write(net.m_playerName);
                hello.Write(0L);
                hello.Write(net.m_characterID);
                server.m_rpc.Invoke("PeerInfo", hello);
            }
            else if ((mode == Mode.ListenHost || mode == Mode.Dedicated) && port > 0)
            {
                net.m_listener = new TcpListener(IPAddress.Loopback, port);
                net.m_listener.Start();
            }
        }
        catch (Exception)
        {
            net.Shutdown();
            throw;
        }
        Debug.Log("ZNet: world started as " + mode + (port > 0 ? " on 127.0.0.1:" + port : "") + ", session " + ZDOMan.GetSessionID());
        return net;
    }

    public bool IsServer() => m_mode != Mode.Client;
    public bool IsDedicated() => m_mode == Mode.Dedicated;
    public long GetUID() => ZDOMan.GetSessionID();
    public string GetPlayerName() => m_playerName;

    public void SetCharacterID(ZDOID id)
    {
        m_characterID = id;
        ZRpc server = GetServerRPC();
        if (server != null) server.Invoke("CharacterID", id);
    }

    public DateTime GetTime()
    {
        return s_epoch.AddTicks((long)((Time.time + m_timeOffset) * TimeSpan.TicksPerSecond));
    }

    public ZNetPeer GetServerPeer()
    {
        if (IsServer()) return null;
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady()) return peer;
        return null;
    }

    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;

    public ZNetPeer GetPeer(ZRpc rpc)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_rpc == rpc) return peer;
        return null;
    }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_uid == uid) return peer;
        return null;
    }

    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);

    public List<PlayerInfo> GetPlayerList()
    {
        if (!IsServer()) return new List<PlayerInfo>(m_serverPlayerList);
        List<PlayerInfo> list = new List<PlayerInfo>();
        if (!IsDedicated())
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(m_characterID);
            list.Add(new PlayerInfo { m_name = m_playerName, m_host = "", m_characterID = m_characterID, m_position = zdo != null ? zdo.GetPosition() : Vector3.zero });
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady()) continue;
            list.Add(new PlayerInfo { m_name = peer.m_playerName, m_host = peer.m_host, m_characterID = peer.m_characterID, m_position = peer.m_refPos });
        }
        return list;
    }

    /// <summary>Runs on both ends when a connection is ready (after the handshake).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
    public void OnNewConnection(ZNetPeer peer)
    {
        Debug.Log("ZNet: connection ready with " + peer.m_playerName + " (" + peer.m_uid + ")");
        if (IsServer()) ZDOMan.instance?.SendAllTo(peer);
    }

    /// <summary>Ends a connection; on the server, what the peer owned goes to the server and its character goes away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
    public void Disconnect(ZNetPeer peer)
    {
        if (peer == null || !m_peers.Remove(peer)) return;
        peer.m_rpc.Close();
        Debug.Log("ZNet: disconnected " + peer.m_playerName + " (" + peer.m_uid + ")");
        if (IsServer() && peer.IsReady()) ZDOMan.instance?.ReleasePeer(peer, GetUID());
    }

    /// <summary>Leaves the world: every connection ends, every networked object goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
    public void Shutdown()
    {
        if (m_shutdown) return;
        m_shutdown = true;
        foreach (ZNetPeer peer in new List<ZNetPeer>(m_peers)) Disconnect(peer);
        m_listener?.Stop();
        m_listener = null;
        ZNetScene.instance?.Shutdown();
        ZNetScene.instance = null;
        ZDOMan.instance = null;
        if (instance == this) instance = null;
        Destroy(gameObject);
        Debug.Log("ZNet: world left");
    }

    private void Update()
    {
        if (m_shutdown) return;
        while (m_listener != null && m_listener.Pending())
            AddPeer(m_listener.AcceptSocket());

        foreach (ZNetPeer peer in new List<ZNetPeer>(m_peers))
            if (!peer.m_rpc.Update()) Disconnect(peer);

        if (IsServer() && instance == this)
        {
            foreach (ZNetPeer peer in m_peers)
            {
                ZDO zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
                if (zdo != null) peer.m_refPos = zdo.GetPosition();
            }
            if (Time.time >= m_nextPlayerList)
            {
                m_nextPlayerList = Time.time + 1f;
                SendPlayerList();
            }
        }
    }

    private void LateUpdate()
    {
        if (!m_shutdown && instance == this) ZDOMan.instance?.SendChanges(this);
    }

    internal bool HasReadyPeers()
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady()) return true;
        return false;
    }

    // A client sends to its server; the server to every ready peer but the one named.
    internal void SendToOthers(string method, ZPackage pkg, ZNetPeer except)
    {
        foreach (ZNetPeer peer in new List<ZNetPeer>(m_peers))
            if (peer.IsReady() && peer != except) peer.m_rpc.Invoke(method, pkg);
    }

    private ZNetPeer AddPeer(Socket socket)
    {
        ZRpc rpc = new ZRpc(socket);
        ZNetPeer peer = new ZNetPeer(rpc);
        peer.m_host = socket.RemoteEndPoint?.ToString() ?? "";
        m_peers.Add(peer);
        rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        rpc.Register<ZPackage>("ZDOData", (r, pkg) => { ZNetPeer from = GetPeer(r); if (from != null && from.IsReady()) ZDOMan.instance?.RPC_ZDOData(this, from, pkg); });
        rpc.Register<ZPackage>("ZDODestroy", (r, pkg) => { ZNetPeer from = GetPeer(r); if (from != null && from.IsReady()) ZDOMan.instance?.RPC_ZDODestroy(from, pkg); });
        rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
        rpc.Register<ZDOID>("CharacterID", (r, id) => { ZNetPeer from = GetPeer(r); if (from != null) from.m_characterID = id; });
        rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
        return peer;
    }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null || peer.IsReady()) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        long worldTicks = pkg.ReadLong();
        peer.m_characterID = pkg.ReadZDOID();
        if (IsServer())
        {
            // This server checks only the session id; the game's handshake also checks the game
            // version and the server password before it accepts a peer.
            if (peer.m_uid == 0L || peer.m_uid == GetUID() || GetPeer(peer.m_uid) != peer)
            {
                Debug.LogWarning("ZNet: refused a peer with session id " + peer.m_uid);
                Disconnect(peer);
                return;
            }
            ZPackage answer = new ZPackage();
            answer.Write(GetUID());
            answer.Write(IsDedicated() ? "" : m_playerName);
            answer.Write(GetTime().Ticks);
            answer.Write(m_characterID);
            rpc.Invoke("PeerInfo", answer);
        }
        else
        {
            m_timeOffset = (worldTicks - s_epoch.Ticks) / (double)TimeSpan.TicksPerSecond - Time.time;
        }
        peer.m_ready = true;
        OnNewConnection(peer);
        if (!IsServer()) m_nextPlayerList = 0f;
    }

    private void SendPlayerList()
    {
        if (!HasReadyPeers()) return;
        List<PlayerInfo> list = GetPlayerList();
        ZPackage pkg = new ZPackage();
        pkg.Write(list.Count);
        foreach (PlayerInfo info in list)
        {
            pkg.Write(info.m_name ?? "");
            pkg.Write(info.m_host ?? "");
            pkg.Write(info.m_characterID);
            pkg.Write(info.m_position);
        }
        SendToOthers("PlayerList", pkg, null);
    }

    private void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        if (IsServer()) return;
        List<PlayerInfo> list = new List<PlayerInfo>();
        for (int n = pkg.ReadInt(); n > 0; n--)
            list.Add(new PlayerInfo { m_name = pkg.ReadString(), m_host = pkg.ReadString(), m_characterID = pkg.ReadZDOID(), m_position = pkg.ReadVector3() });
        m_serverPlayerList = list;
    }

    // Object RPCs (ZNetView.InvokeRPC): run here when meant for this session or everybody, and travel through
    // the server to the target peer (or to every peer).
    internal void RouteRPC(long target, ZDOID id, string method, ZPackage args)
    {
        // Routed object RPCs are packed and forwarded by ZNet itself in this stub; in the game, a
        // separate ZRoutedRpc instance does this work.
        ZPackage pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(target);
        pkg.Write(id);
        pkg.Write(method);
        pkg.Write(args);
        if (target != GetUID()) Forward(target, pkg, null);
        if (target == GetUID() || target == ZNetView.Everybody) HandleRoutedRPC(GetUID(), id, method, args);
    }

    private void Forward(long target, ZPackage pkg, ZNetPeer except)
    {
        if (!IsServer())
        {
            if (except == null) GetServerRPC()?.Invoke("RoutedRPC", pkg);
            return;
        }
        foreach (ZNetPeer peer in new List<ZNetPeer>(m_peers))
            if (peer.IsReady() && peer != except && (target == ZNetView.Everybody || peer.m_uid == target))
                peer.m_rpc.Invoke("RoutedRPC", pkg);
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer from = GetPeer(rpc);
        if (from == null || !from.IsReady()) return;
        long sender = pkg.ReadLong();
        long target = pkg.ReadLong();
        ZDOID id = pkg.ReadZDOID();
        string method = pkg.ReadString();
        ZPackage args = pkg.ReadPackage();
        if (IsServer() && target != GetUID()) Forward(target, pkg, from);
        if (target == GetUID() || target == ZNetView.Everybody) HandleRoutedRPC(sender, id, method, args);
    }

    private void HandleRoutedRPC(long sender, ZDOID id, string method, ZPackage args)
    {
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null) view.HandleRPC(method, sender, new ZPackage(args.GetArray()));
    }
}
