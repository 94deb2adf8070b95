// Stand-in for the game's Container (a chest), written from the plug-in's calls. Its owner keeps the inventory
// in the ZDO ("items"); other peers read it from there; opening it takes ownership.

using UnityEngine;

public class Container : MonoBehaviour
{
    public ZNetView m_nview;
    public string m_name = "$piece_chest";
    public int m_width = 5;
    public int m_height = 2;

    private Inventory m_inventory;
    private string m_loadedData;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        Load();
    }

    public Inventory GetInventory() => m_inventory;

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner())
        {
            if (m_inventory.m_unsaved) Save();
        }
        else
        {
            Load();
        }
    }

    private void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_loadedData = pkg.GetBase64();
        m_nview.GetZDO().Set("items", m_loadedData);
        m_inventory.m_unsaved = false;
    }

    private void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        string data = m_nview.GetZDO().GetString("items", "");
        if (data.Length == 0 || data == m_loadedData) return;
        m_loadedData = data;
        m_inventory.Load(new ZPackage(data));
    }
}
