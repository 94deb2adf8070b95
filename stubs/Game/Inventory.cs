// Stand-in for the game's Inventory (a width x height grid of items), written from the plug-in's calls.
// Adding fills the stacks of the same item first, then the first empty slots; "Place stacks" (StackAll)
// moves the stacks of types this inventory already holds, leaving equipped items behind.

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Action m_onChanged;

    /// <summary>True after a change that did not come from loading, until the owner saves.</summary>
    public bool m_unsaved;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public bool HaveItem(string name)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) return true;
        return false;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        return FreeSpaceFor(item) >= (stack < 0 ? item.m_stack : stack);
    }

    /// <summary>Adds the whole item, merging into stacks and then filling empty slots; false when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int max = item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (!CanStack(stack, item)) continue;
            int moved = Mathf.Min(max - stack.m_stack, item.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        while (item.m_stack > max)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = max;
            item.m_stack -= max;
            Place(part, FindEmptySlot());
        }
        if (item.m_stack > 0) Place(item, FindEmptySlot());
        Changed();
        return true;
    }

    /// <summary>Puts the item in an empty slot.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) return false;
        Place(item, pos);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>Moves from fromInventory every stack whose type this inventory holds, except what the local player has equipped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
    public void StackAll(Inventory fromInventory, bool message)
    {
        Humanoid humanoid = Player.m_localPlayer;
        int moved = 0;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
        {
            if (humanoid != null && humanoid.IsItemEquiped(item)) continue;
            if (!HaveItem(item.m_shared.m_name)) continue;

            int space = FreeSpaceFor(item);
            if (space <= 0) continue;
            if (space >= item.m_stack)
            {
                fromInventory.RemoveItem(item);
                AddItem(item);
            }
            else
            {
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = space;
                item.m_stack -= space;
                AddItem(part);
                fromInventory.Changed();
            }
            moved++;
        }
        if (message && moved > 0 && Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_stackall", moved.ToString()));
    }

    /// <summary>Tells the listeners the contents changed; a change from loading needs no saving.</summary>
    public void Changed(bool fromLoad = false, bool silent = false)
    {
        if (!fromLoad) m_unsaved = true;
        if (!silent) m_onChanged?.Invoke();
    }

    /// <summary>Writes every item: prefab name, slot, equipped, then its fields.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write((byte)Version.Item.Current);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            ItemDrop.ItemData.Save(pkg, item);
        }
    }

    /// <summary>Replaces the contents with what Save wrote; items whose prefab is unknown are skipped.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        Version.Item version = (Version.Item)pkg.ReadByte();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(pkg.ReadString()) : null;
            Vector2i pos = pkg.ReadVector2i();
            bool equipped = pkg.ReadBool();
            ItemDrop.ItemData item = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            ItemDrop.ItemData.Load(pkg, item, version);
            if (prefab == null) continue;
            item.m_dropPrefab = prefab;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            m_inventory.Add(item);
        }
        Changed(true);
    }

    private static bool CanStack(ItemDrop.ItemData stack, ItemDrop.ItemData item)
    {
        return stack != item && stack.m_shared.m_maxStackSize > 1 && stack.m_shared.m_name == item.m_shared.m_name
            && stack.m_quality == item.m_quality;
    }

    private int FreeSpaceFor(ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize;
        int space = (m_width * m_height - m_inventory.Count) * max;
        foreach (ItemDrop.ItemData stack in m_inventory)
            if (CanStack(stack, item)) space += max - stack.m_stack;
        return space;
    }

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private void Place(ItemDrop.ItemData item, Vector2i pos)
    {
        item.m_gridPos = pos;
        m_inventory.Add(item);
    }
}
