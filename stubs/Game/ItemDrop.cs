// Stand-in for the game's ItemDrop (an item lying in the world) and its ItemData/SharedData, written from the plug-in's calls.
// A drop keeps its item in its ZDO (s_itemData: a Version.Item byte, then the fields), is picked up by its owner
// (others ask the owner for it first), and merges with equal drops near it.

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public float m_spawnTime;

    private Humanoid m_pickupRequester;
    private byte[] m_loadedData;
    private float m_nextAutoStack;

    public class ItemData
    {
        /// <summary>
        /// Only four item types exist in this stub; the game's enum has many more, such as bows,
        /// shields, helmets and consumables, and the game's IsEquipable accepts each wearable or
        /// wieldable one.
        /// </summary>
        public enum ItemType { None, Material, OneHandedWeapon, Chest }

        /// <summary>
        /// This stub holds only these fields; the game's shared data also carries weight,
        /// durability, damage and much more.
        /// </summary>
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public Sprite[] m_icons = new Sprite[0];
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public bool m_pickedUp;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public bool IsEquipable() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Chest;

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, 0f, stackOverride, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool appending)
        {
            // The crafting, worldLevel and appending arguments are ignored in this stub, and the
            // text holds only the description, quality and stack, unlike the game's tooltip, which
            // also lists weight and the item's stats.
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            string text = item.m_shared.m_description;
            if (item.m_shared.m_maxQuality > 1) text += "\n$item_quality: <color=orange>" + qualityLevel + "</color>";
            if (item.m_shared.m_maxStackSize > 1) text += "\n$item_stack: <color=orange>" + stack + "/" + item.m_shared.m_maxStackSize + "</color>";
            return Localization.instance.Localize(text);
        }

        /// <summary>Writes the item's fields (what follows the Version.Item byte).</summary>
        public static void Save(ZPackage pkg, ItemData item)
        {
            // Only stack, quality, variant, picked-up state and custom data are written in this
            // stub, unlike the game's item data, which also keeps durability, the crafter and the
            // world level.
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_pickedUp);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }

        /// <summary>Reads the fields Save wrote over the item.</summary>
        public static void Load(ZPackage pkg, ItemData item, Version.Item version)
        {
            item.m_stack = pkg.ReadInt();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_pickedUp = pkg.ReadBool();
            item.m_customData = new Dictionary<string, string>();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
                item.m_customData[pkg.ReadString()] = pkg.ReadString();
        }
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData = m_itemData.Clone();
        s_instances.Add(this);
        m_spawnTime = Time.time;
        if (m_nview == null || !m_nview.IsValid()) return;

        m_nview.Register("RequestOwn", RPC_RequestOwn);
        if (m_nview.GetZDO().GetByteArray(ZDOVars.s_itemData, null) != null)
        {
            Load();
        }
        else if (m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
            Save();
        }
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (!m_nview.IsOwner())
        {
            Load();
            return;
        }

        if (m_pickupRequester != null)
        {
            Humanoid requester = m_pickupRequester;
            m_pickupRequester = null;
            if (requester) requester.Pickup(gameObject, true, false);
            return;
        }

        if (Time.time >= m_nextAutoStack)
        {
            m_nextAutoStack = Time.time + 2f;
            AutoStackItems();
        }
    }

    /// <summary>Writes the item into the drop's ZDO (owner only).</summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZPackage pkg = new ZPackage();
        pkg.Write((byte)Version.Item.Current);
        ItemData.Save(pkg, m_itemData);
        m_loadedData = pkg.GetArray();
        m_nview.GetZDO().Set(ZDOVars.s_itemData, m_loadedData);
    }

    /// <summary>Reads the item from the drop's ZDO when it changed.</summary>
    private void Load()
    {
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_itemData, null);
        if (data == null || data == m_loadedData) return;
        m_loadedData = data;
        ZPackage pkg = new ZPackage(data);
        Version.Item version = (Version.Item)pkg.ReadByte();
        ItemData.Load(pkg, m_itemData, version);
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return false;
        return !autoPickupDelay || Time.time - m_spawnTime > 0.5f;
    }

    /// <summary>Picks the drop up for the character; a drop owned elsewhere is asked for first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
    public void Pickup(Humanoid character)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner())
        {
            Load();
            character.Pickup(gameObject, true, false);
            return;
        }
        m_pickupRequester = character;
        RequestOwn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
    public void RequestOwn()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner()) return;
        m_nview.InvokeRPC("RequestOwn");
    }

    /// <summary>Runs on the owner: hands the drop to the asking session.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
    private void RPC_RequestOwn(long uid)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().SetOwner(uid);
    }

    /// <summary>Merges equal drops within 4 m into this one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
    public void AutoStackItems()
    {
        int max = m_itemData.m_shared.m_maxStackSize;
        if (max <= 1 || m_itemData.m_stack >= max) return;

        foreach (Collider collider in Physics.OverlapSphere(transform.position, 4f, LayerMask.GetMask("item")))
        {
            ItemDrop other = collider.attachedRigidbody != null ? collider.attachedRigidbody.GetComponent<ItemDrop>() : null;
            if (other == null || other == this || !other.m_nview.IsOwner()) continue;
            if (other.m_itemData.m_shared.m_name != m_itemData.m_shared.m_name || other.m_itemData.m_quality != m_itemData.m_quality) continue;

            int moved = Mathf.Min(max - m_itemData.m_stack, other.m_itemData.m_stack);
            m_itemData.m_stack += moved;
            other.m_itemData.m_stack -= moved;
            if (other.m_itemData.m_stack <= 0) ZNetScene.instance.Destroy(other.gameObject);
            else other.Save();
            if (m_itemData.m_stack >= max) break;
        }
        Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name;
        if (m_itemData.m_quality > 1) text += "[" + m_itemData.m_quality + "]";
        if (m_itemData.m_stack > 1) text += " x" + m_itemData.m_stack;
        return Localization.instance.Localize(text + "\n[<color=yellow><b>E</b></color>] $inventory_pickup");
    }

    /// <summary>Spawns a drop of amount of the item at the position (a new ZDO with its spawn time).</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }
}
