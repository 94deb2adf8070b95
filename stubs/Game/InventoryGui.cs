// Stand-in for the game's InventoryGui (the inventory screen: the player's grid, an open container's grid, dragging,
// "Place stacks" and upgrade crafting), written from the plug-in's calls. Tab shows and hides it.

using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public GameObject m_root;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public GameObject m_dragGo;
    public Container m_currentContainer;
    public ItemDrop.ItemData m_craftUpgradeItem;

    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeSelf;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            if (IsVisible()) Hide();
            return;
        }
        if (ZInput.GetKeyDown(KeyCode.Tab) && !Console.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus()))
        {
            if (IsVisible()) Hide();
            else Show(null, 1);
        }
        if (!IsVisible()) return;

        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        else if (m_containerGrid.gameObject.activeSelf) m_containerGrid.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
    public void Show(Container container, int activeGroup)
    {
        if (Player.m_localPlayer == null) return;
        m_root.SetActive(true);
        m_currentContainer = container;
        if (container != null && container.m_nview != null) container.m_nview.ClaimOwnership();
        m_containerGrid.gameObject.SetActive(container != null);
    }

    public void Hide()
    {
        SetupDragItem(null, null);
        m_currentContainer = null;
        m_root.SetActive(false);
    }

    /// <summary>A left click on a slot: picks the item up for dragging, or puts the dragged item down there.</summary>
    internal void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (m_dragGo == null)
        {
            if (item != null) SetupDragItem(item, grid.GetInventory());
            return;
        }

        Inventory target = grid.GetInventory();
        ItemDrop.ItemData dragged = m_dragItem;
        if (item == null)
        {
            m_dragInventory.RemoveItem(dragged);
            target.AddItem(dragged, pos);
        }
        else if (item != dragged && item.m_shared.m_name == dragged.m_shared.m_name && item.m_quality == dragged.m_quality
            && item.m_shared.m_maxStackSize > 1)
        {
            int moved = Mathf.Min(item.m_shared.m_maxStackSize - item.m_stack, dragged.m_stack);
            item.m_stack += moved;
            dragged.m_stack -= moved;
            if (dragged.m_stack <= 0) m_dragInventory.RemoveItem(dragged);
            else m_dragInventory.Changed();
            target.Changed();
        }
        else if (item != dragged)
        {
            Vector2i from = dragged.m_gridPos;
            m_dragInventory.RemoveItem(dragged);
            target.RemoveItem(item);
            target.AddItem(dragged, pos);
            m_dragInventory.AddItem(item, from);
        }
        if (target != player.GetInventory() && player.IsItemEquiped(dragged)) player.UnequipItem(dragged);
        SetupDragItem(null, null);
    }

    /// <summary>A right click on a slot: uses the player's item, or takes a container's item into the player's inventory.</summary>
    internal void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_dragGo != null) return;
        if (grid == m_playerGrid)
        {
            player.UseItem(grid.GetInventory(), item);
            return;
        }
        ItemDrop.ItemData copy = item.Clone();
        if (player.GetInventory().AddItem(copy)) grid.GetInventory().RemoveItem(item);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory)
    {
        if (m_dragGo != null) Destroy(m_dragGo);
        m_dragGo = null;
        m_dragItem = item;
        m_dragInventory = inventory;
        if (item == null) return;
        m_dragGo = new GameObject("DragItem", typeof(RectTransform), typeof(Image));
        m_dragGo.transform.SetParent(m_root.transform, false);
        m_dragGo.GetComponent<Image>().sprite = item.GetIcon();
    }

    /// <summary>"Place stacks": the player's stacks of the types the open container holds go into it.</summary>
    public void OnStackAll()
    {
        if (m_currentContainer == null || Player.m_localPlayer == null) return;
        m_currentContainer.GetInventory().StackAll(Player.m_localPlayer.GetInventory(), true);
    }

    /// <summary>Host: upgrades the item as the crafting panel's upgrade would.</summary>
    public void CraftUpgrade(ItemDrop.ItemData item)
    {
        m_craftUpgradeItem = item;
        DoCrafting(Player.m_localPlayer);
        m_craftUpgradeItem = null;
    }

    /// <summary>Upgrades m_craftUpgradeItem: a new item one quality higher takes its slot, the original is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
    private void DoCrafting(Player player)
    {
        // Unlike the game, whose crafting runs from the selected recipe and consumes its
        // requirements unless the no-cost cheat is on, this stub needs no recipe and takes no
        // resources; it only swaps in a copy one quality higher.
        ItemDrop.ItemData item = m_craftUpgradeItem;
        if (player == null || item == null) return;
        Inventory inventory = player.GetInventory();
        if (!inventory.ContainsItem(item) || item.m_quality >= item.m_shared.m_maxQuality || item.m_dropPrefab == null)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantupgrade");
            return;
        }

        ItemDrop.ItemData upgraded = item.m_dropPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
        upgraded.m_dropPrefab = item.m_dropPrefab;
        upgraded.m_quality = item.m_quality + 1;
        upgraded.m_variant = item.m_variant;
        upgraded.m_stack = 1;
        upgraded.m_pickedUp = true;
        bool equipped = player.IsItemEquiped(item);
        if (equipped) player.UnequipItem(item);
        Vector2i pos = item.m_gridPos;
        inventory.RemoveItem(item);
        inventory.AddItem(upgraded, pos);
        if (equipped) player.EquipItem(upgraded);
        player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_upgraded", item.m_shared.m_name, upgraded.m_quality.ToString()));
    }
}
