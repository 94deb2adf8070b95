// Stand-in for the game's ObjectDB (the item prefabs), written from the plug-in's calls. A handful of item
// prefabs are built in code: stackable materials and single weapons/armour with qualities, each with an icon.

using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        // Items are built in code here, only when the list is still empty; the game's ObjectDB
        // builds no items itself and takes its item prefabs as they are set up in the game's
        // assets.
        if (m_items.Count > 0) return;
        AddItem("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50, 1, new Color(0.55f, 0.35f, 0.15f));
        AddItem("Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 50, 1, Color.gray);
        AddItem("Resin", "$item_resin", ItemDrop.ItemData.ItemType.Material, 50, 1, new Color(1f, 0.6f, 0f));
        AddItem("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 999, 1, Color.yellow);
        AddItem("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 4, new Color(0.7f, 0.75f, 0.8f));
        AddItem("ArmorBronzeChest", "$item_chest_bronze", ItemDrop.ItemData.ItemType.Chest, 1, 4, new Color(0.8f, 0.5f, 0.2f));
        AddItem("KnifeFlint", "$item_knife_flint", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 4, new Color(0.3f, 0.3f, 0.35f));
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items)
            if (item != null && item.name.GetStableHashCode() == hash) return item;
        return null;
    }

    public bool TryGetItemPrefab(ItemDrop.ItemData.SharedData shared, out GameObject prefab)
    {
        foreach (GameObject item in m_items)
        {
            if (item == null || item.GetComponent<ItemDrop>().m_itemData.m_shared != shared) continue;
            prefab = item;
            return true;
        }
        prefab = null;
        return false;
    }

    /// <summary>An item prefab: a drop on layer "item" with its network view, body and collider.</summary>
    private void AddItem(string name, string token, ItemDrop.ItemData.ItemType type, int maxStack, int maxQuality, Color color)
    {
        GameObject prefab = GameObject.CreatePrefab(name);
        prefab.layer = LayerMask.NameToLayer("item");
        prefab.AddComponent<ZNetView>();
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<SphereCollider>();

        Texture2D texture = new Texture2D(16, 16) { name = name };
        Color[] pixels = new Color[16 * 16];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
        texture.SetPixels(pixels);
        texture.Apply();

        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = token,
            m_description = token + "_description",
            m_itemType = type,
            m_maxStackSize = maxStack,
            m_maxQuality = maxQuality,
            m_icons = new[] { Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f)) }
        };
        drop.m_itemData.m_dropPrefab = prefab;
        m_items.Add(prefab);
    }
}
