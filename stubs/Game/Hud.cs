// Stand-in for the game's MessageHud, Menu, Hud, Minimap, TextInput and ZCursor, written from the plug-in's calls:
// the on-screen state the plug-in asks about. Messages are printed and kept for tests (MessageHud.s_messages).

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    /// <summary>Every message shown, as "TopLeft: text" or "Center: text".</summary>
    public static readonly List<string> s_messages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string line = type + ": " + Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        s_messages.Add(line);
        System.Console.WriteLine("[Message] " + line);
    }
}

/// <summary>The pause menu: Escape opens and closes it (or closes the inventory first).</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;

    public GameObject m_root;
    public GameObject m_menuDialog;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape)) return;
        if (IsVisible()) Hide();
        else if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        else Show();
    }

    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)] // patched by plug-ins
    public void Show()
    {
        m_root.SetActive(true);
    }

    public void Hide()
    {
        m_root.SetActive(false);
    }

    public void OnLogout()
    {
        Hide();
        if (Game.instance != null) Game.instance.Logout();
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public bool m_userHidden;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public bool m_inTextInput;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool InTextInput() => instance != null && instance.m_inTextInput;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>The mouse cursor shows while a screen that takes the mouse is open.</summary>
public static class ZCursor
{
    public static bool IsVisible => InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible()
        || (Chat.instance != null && Chat.instance.HasFocus());
}
