// Stand-in for the game's ZNetPeer (one connection as ZNet sees it), written from the plug-in's calls.

using UnityEngine;

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    internal bool m_ready;
    internal string m_host = "";

    internal ZNetPeer(ZRpc rpc)
    {
        m_rpc = rpc;
    }

    public bool IsReady() => m_ready;
}
