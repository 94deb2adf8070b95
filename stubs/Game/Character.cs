// Stand-in for the game's Character and Humanoid (a creature in the world; one that carries an inventory and
// equips items), written from the plug-in's calls.

using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsDead() => m_dead;
    public virtual bool IsTeleporting() => false;

    /// <summary>The session that owns the character's ZDO, 0 without one.</summary>
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;

    /// <summary>A message for this character's player; other characters have no screen.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_chestItem;

    public Inventory GetInventory() => m_inventory;

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_chestItem);
    }

    public void EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsEquipable()) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest)
        {
            UnequipItem(m_chestItem);
            m_chestItem = item;
        }
        else
        {
            UnequipItem(m_rightItem);
            m_rightItem = item;
        }
        item.m_equipped = true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_chestItem) m_chestItem = null;
        item.m_equipped = false;
    }

    /// <summary>Right click in the inventory: equips or unequips an equipable item.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item == null || !item.IsEquipable())
        {
            Message(MessageHud.MessageType.Center, "$msg_cantuse");
            return;
        }
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
        inventory.Changed();
    }

    /// <summary>Takes the drop into the inventory; false when it is not ours to take yet or does not fit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
    public bool Pickup(GameObject go, bool autoequip, bool autoPickupDelay)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(autoPickupDelay)) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        if (!m_inventory.CanAddItem(item))
        {
            Message(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        string name = item.m_shared.m_name;
        int stack = item.m_stack;
        item.m_pickedUp = true;
        ZNetScene.instance.Destroy(go);
        m_inventory.AddItem(item);
        if (autoequip && item.IsEquipable() && !IsItemEquiped(item) && m_inventory.ContainsItem(item)
            && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest ? m_chestItem : m_rightItem) == null)
            EquipItem(item);
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + name, stack, item.GetIcon());
        return true;
    }
}
