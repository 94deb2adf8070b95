// Stand-in for the game's InventoryGrid (the slots of one inventory on screen), written from the plug-in's calls.
// UpdateGui lays out an element per slot and shows each item's icon, amount, quality and tooltip; a left click
// starts or ends a drag (InventoryGui), a right click uses the item. Click/Hover are the host's hand.

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();

    private InventoryElement m_hovered;
    private static InventoryElement s_pointerOn;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int width = m_inventory.GetWidth();
        int height = m_inventory.GetHeight();
        if (m_elements.Count != width * height) Build(width, height);

        foreach (InventoryElement element in m_elements)
        {
            element.m_icon.enabled = false;
            element.m_amount.text = "";
            element.m_quality.text = "";
            element.m_equiped.enabled = false;
            element.m_tooltip.Set("", "");
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            InventoryElement element = GetElement(item.m_gridPos.x, item.m_gridPos.y);
            if (element == null) continue;
            element.m_icon.enabled = true;
            element.m_icon.sprite = item.GetIcon();
            element.m_icon.color = item == dragItem ? Color.gray : Color.white;
            if (item.m_shared.m_maxStackSize > 1) element.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
            if (item.m_shared.m_maxQuality > 1) element.m_quality.text = item.m_quality.ToString();
            element.m_equiped.enabled = player != null && player.IsItemEquiped(item);
            element.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip());
        }
    }

    private void Build(int width, int height)
    {
        foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
        m_elements.Clear();
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                GameObject go = Instantiate(m_elementPrefab, transform);
                go.name = "Slot " + x + "," + y;
                go.transform.localPosition = new Vector3(x * m_elementSpace, -y * m_elementSpace, 0f);
                InventoryElement element = go.GetComponent<InventoryElement>();
                element.Position = new Vector2i(x, y);
                UIInputHandler handler = go.GetComponent<UIInputHandler>();
                handler.m_onLeftDown = OnLeftDown;
                handler.m_onRightDown = OnRightDown;
                handler.m_onPointerEnter = h => m_hovered = h.GetComponent<InventoryElement>();
                handler.m_onPointerExit = h => { if (m_hovered == h.GetComponent<InventoryElement>()) m_hovered = null; };
                m_elements.Add(element);
            }
        }
    }

    public InventoryElement GetElement(int x, int y)
    {
        if (m_inventory == null || x < 0 || y < 0 || x >= m_inventory.GetWidth() || y >= m_inventory.GetHeight()) return null;
        int index = y * m_inventory.GetWidth() + x;
        return index < m_elements.Count ? m_elements[index] : null;
    }

    /// <summary>The slot position of an element's GameObject, (-1, -1) when it is none of this grid's.</summary>
    public Vector2i GetButtonPos(GameObject go)
    {
        foreach (InventoryElement element in m_elements)
            if (element.gameObject == go) return element.Position;
        return new Vector2i(-1, -1);
    }

    public InventoryElement GetHoveredElement()
    {
        return m_hovered != null && m_hovered.gameObject.activeInHierarchy ? m_hovered : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
    private void OnLeftDown(UIInputHandler clickHandler)
    {
        Vector2i pos = GetButtonPos(clickHandler.gameObject);
        if (pos.x < 0 || InventoryGui.instance == null) return;
        InventoryGui.instance.OnSelectedItem(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
    private void OnRightDown(UIInputHandler element)
    {
        Vector2i pos = GetButtonPos(element.gameObject);
        ItemDrop.ItemData item = pos.x < 0 ? null : m_inventory.GetItemAt(pos.x, pos.y);
        if (item == null || InventoryGui.instance == null) return;
        InventoryGui.instance.OnRightClickItem(this, item);
    }

    /// <summary>Host: the pointer rests on the slot (or on none for a position outside the grid), and leaves the slot of any grid it was on.</summary>
    public void Hover(int x, int y)
    {
        InventoryElement element = GetElement(x, y);
        if (s_pointerOn != null && s_pointerOn != element) s_pointerOn.GetComponent<UIInputHandler>().OnPointerExit(new PointerEventData());
        if (element != null) element.GetComponent<UIInputHandler>().OnPointerEnter(new PointerEventData());
        s_pointerOn = element;
    }

    /// <summary>Host: a mouse button goes down on the slot. The middle button is seen through ZInput (Mouse2) at the next update.</summary>
    public bool Click(int x, int y, PointerEventData.InputButton button)
    {
        InventoryElement element = GetElement(x, y);
        if (element == null) return false;
        Hover(x, y);
        if (button == PointerEventData.InputButton.Middle) ZInput.Press(KeyCode.Mouse2);
        else element.GetComponent<UIInputHandler>().OnPointerDown(new PointerEventData { button = button });
        return true;
    }
}

/// <summary>One slot of an InventoryGrid.</summary>
public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
    public Image m_icon;
    public Text m_amount;
    public Text m_quality;
    public Image m_equiped;
    public UITooltip m_tooltip;
}

/// <summary>Stand-in for the game's UIInputHandler: passes pointer events on a UI object to its owner.</summary>
public class UIInputHandler : MonoBehaviour, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler
{
    public System.Action<UIInputHandler> m_onLeftDown;
    public System.Action<UIInputHandler> m_onRightDown;
    public System.Action<UIInputHandler> m_onMiddleDown;
    public System.Action<UIInputHandler> m_onPointerEnter;
    public System.Action<UIInputHandler> m_onPointerExit;

    public void OnPointerDown(PointerEventData eventData)
    {
        switch (eventData.button)
        {
            case PointerEventData.InputButton.Left: m_onLeftDown?.Invoke(this); break;
            case PointerEventData.InputButton.Right: m_onRightDown?.Invoke(this); break;
            case PointerEventData.InputButton.Middle: m_onMiddleDown?.Invoke(this); break;
        }
    }

    public void OnPointerEnter(PointerEventData eventData) => m_onPointerEnter?.Invoke(this);
    public void OnPointerExit(PointerEventData eventData) => m_onPointerExit?.Invoke(this);
}

/// <summary>Stand-in for the game's UITooltip: the topic and text shown while the pointer rests on its object.</summary>
public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text)
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
    }
}
