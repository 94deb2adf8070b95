// Stand-in for the game's Game (the running world's character: spawn, load, save, logout), written from the
// plug-in's calls. A character is a file per name under <data>/characters: its player id and its Player.Save data.

using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public GameObject m_playerPrefab;
    public GameObject m_containerPrefab;

    private string m_characterPath;
    private string m_characterName = "";
    private long m_playerID;
    private byte[] m_playerData;
    private bool m_waitingForServer;

    private void Awake()
    {
        instance = this;
        m_playerPrefab = GameObject.CreatePrefab("Player");
        m_playerPrefab.layer = LayerMask.NameToLayer("character");
        m_playerPrefab.AddComponent<ZNetView>();
        m_playerPrefab.AddComponent<Player>();
        m_containerPrefab = GameObject.CreatePrefab("piece_chest_wood");
        m_containerPrefab.layer = LayerMask.NameToLayer("piece");
        m_containerPrefab.AddComponent<ZNetView>();
        m_containerPrefab.AddComponent<Container>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Reads the character's file, or makes a new character (a new player id) when there is none.</summary>
    public void LoadCharacter(string dataDir, string name)
    {
        m_characterName = name;
        m_characterPath = Path.Combine(dataDir, "characters", name + ".fch");
        m_playerData = null;
        if (File.Exists(m_characterPath))
        {
            ZPackage pkg = new ZPackage(File.ReadAllBytes(m_characterPath));
            pkg.ReadInt();
            m_playerID = pkg.ReadLong();
            m_playerData = pkg.ReadByteArray();
        }
        else
        {
            m_playerID = System.Random.Shared.NextInt64(1L, long.MaxValue);
        }
    }

    /// <summary>A client spawns once its connection to the server is ready.</summary>
    public void SpawnWhenConnected()
    {
        m_waitingForServer = true;
    }

    private void Update()
    {
        if (m_waitingForServer && ZNet.instance != null && ZNet.instance.GetServerRPC() != null && Player.m_localPlayer == null)
        {
            m_waitingForServer = false;
            SpawnPlayer(Vector3.zero);
        }
    }

    /// <summary>Creates the local player at the point and loads the character into it (a new one gets a starting kit).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        Player player = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
        player.SetPlayerID(m_playerID, m_characterName);
        player.SetLocalPlayer();
        if (m_playerData != null)
        {
            player.Load(new ZPackage(m_playerData));
        }
        else
        {
            foreach ((string prefab, int amount) in new[] { ("Wood", 20), ("Stone", 12), ("Resin", 5), ("Coins", 30), ("SwordIron", 1), ("KnifeFlint", 1), ("ArmorBronzeChest", 1) })
            {
                GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
                ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_stack = amount;
                item.m_pickedUp = true;
                player.GetInventory().AddItem(item);
            }
        }
        return player;
    }

    /// <summary>Writes the local player's character to its file.</summary>
    public void SavePlayerProfile()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_characterPath == null) return;
        ZPackage data = new ZPackage();
        player.Save(data);
        m_playerData = data.GetArray();

        ZPackage pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(m_playerID);
        pkg.Write(m_playerData);
        Directory.CreateDirectory(Path.GetDirectoryName(m_characterPath));
        File.WriteAllBytes(m_characterPath, pkg.GetArray());
    }

    /// <summary>Saves the character, leaves the world and takes the world's objects down.</summary>
    public void Logout()
    {
        SavePlayerProfile();
        if (ZNet.instance != null) ZNet.instance.Shutdown();
        Destroy(transform.root.gameObject);
    }
}
