// Stand-in for the game's Player (a player's character), written from the plug-in's calls.
// The character is a ZDO (s_playerID, s_playerName, position) owned by its client; Save/Load hold its custom
// data and inventory; the local player picks up drops in range each frame.

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public readonly Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_autoPickupRange = 2f;
    public bool m_teleporting;

    private long m_playerID;
    private string m_playerName = "";

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        if (this == m_localPlayer && m_nview != null && m_nview.IsOwner()) AutoPickup(Time.deltaTime);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player player in s_players)
            if (Vector3.Distance(player.transform.position, point) < range) players.Add(player);
    }

    /// <summary>Makes this the player the local user controls.</summary>
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        if (ZNet.instance != null && m_nview.IsValid()) ZNet.instance.SetCharacterID(m_nview.GetZDO().m_uid);
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }

    /// <summary>The character's id; another peer's character reads it from its ZDO.</summary>
    public long GetPlayerID()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L);
        return m_playerID;
    }

    public string GetPlayerName()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return m_nview.GetZDO().GetString(ZDOVars.s_playerName, "");
        return m_playerName;
    }

    public override bool IsTeleporting() => m_teleporting;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this != m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>The same message; log also writes it to the log.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon, bool log)
    {
        if (log) Debug.Log("Message: " + msg);
        Message(type, msg, amount, icon);
    }

    /// <summary>Takes the drops in range that want to be picked up; a drop owned elsewhere is asked for first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
    private void AutoPickup(float dt)
    {
        if (IsTeleporting() || IsDead()) return;
        foreach (Collider collider in Physics.OverlapSphere(transform.position, m_autoPickupRange, LayerMask.GetMask("item")))
        {
            if (collider.attachedRigidbody == null) continue;
            ItemDrop drop = collider.attachedRigidbody.GetComponent<ItemDrop>();
            if (drop == null || !drop.m_autoPickup || drop.m_nview == null || !drop.m_nview.IsValid()) continue;
            if (!drop.m_nview.IsOwner())
            {
                drop.RequestOwn();
                continue;
            }
            if (!m_inventory.CanAddItem(drop.m_itemData)) continue;
            Pickup(drop.gameObject, true, true);
        }
    }

    /// <summary>Writes the character's custom data and inventory (each item with its custom data).</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        m_inventory.Save(pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
            m_customData[pkg.ReadString()] = pkg.ReadString();
        UnequipItem(m_rightItem);
        UnequipItem(m_chestItem);
        m_inventory.Load(pkg);
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.m_equipped) EquipItem(item);
    }
}
