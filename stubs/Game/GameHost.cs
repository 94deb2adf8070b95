// Stand-in for the game's own start-up (its scenes): builds a world's objects in code and takes them down again.
// Not a game type; the host (example, tests) calls Start once the plug-ins are loaded, then runs Frame.Run.

using UnityEngine;
using UnityEngine.UI;

public static class GameHost
{
    /// <summary>
    /// Starts a world (see ZNet.StartWorld for the modes): the network, the item prefabs, the screens and, except on a
    /// dedicated server, the character name from dataDir (spawned now, or on a client once connected).
    /// </summary>
    public static void Start(string dataDir, string characterName, ZNet.Mode mode, int port = 0)
    {
        ZNet.StartWorld(mode, port, characterName);

        GameObject root = new GameObject("_GameMain");
        ObjectDB db = root.AddComponent<ObjectDB>();
        Game game = root.AddComponent<Game>();
        ZNetScene.instance.m_prefabs.AddRange(db.m_items);
        ZNetScene.instance.m_prefabs.Add(game.m_playerPrefab);
        ZNetScene.instance.m_prefabs.Add(game.m_containerPrefab);

        Child(root, "MessageHud").AddComponent<MessageHud>();
        Child(root, "Hud").AddComponent<Hud>();
        Child(root, "Minimap").AddComponent<Minimap>();
        Child(root, "TextInput").AddComponent<TextInput>();
        Child(root, "Chat").AddComponent<Chat>();
        Child(root, "Console").AddComponent<Console>();
        BuildInventoryGui(root);
        BuildMenu(root);

        if (mode == ZNet.Mode.Dedicated) return;
        game.LoadCharacter(dataDir, characterName);
        if (mode == ZNet.Mode.Client) game.SpawnWhenConnected();
        else game.SpawnPlayer(Vector3.zero);
    }

    /// <summary>Saves the character and leaves the world.</summary>
    public static void Quit()
    {
        if (Game.instance != null) Game.instance.Logout();
        else if (ZNet.instance != null) ZNet.instance.Shutdown();
    }

    /// <summary>Drops count of the item prefab in front of the local player (or at the origin).</summary>
    public static ItemDrop SpawnItem(string prefab, int count, float distance)
    {
        GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        if (go == null) return null;
        Vector3 at = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        return ItemDrop.DropItem(go.GetComponent<ItemDrop>().m_itemData, count, at + new Vector3(0f, 0f, distance), Quaternion.identity);
    }

    /// <summary>Places a chest holding a few items beside the local player and opens it.</summary>
    public static Container OpenChest()
    {
        Player player = Player.m_localPlayer;
        if (player == null || Game.instance == null) return null;
        GameObject go = Object.Instantiate(Game.instance.m_containerPrefab, player.transform.position + new Vector3(1f, 0f, 0f), Quaternion.identity);
        Container container = go.GetComponent<Container>();
        foreach ((string prefab, int amount) in new[] { ("Wood", 10), ("Resin", 3), ("Coins", 25), ("KnifeFlint", 1) })
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = amount;
            container.GetInventory().AddItem(item);
        }
        InventoryGui.instance.Show(container, 1);
        return container;
    }

    private static GameObject Child(GameObject parent, string name, params System.Type[] components)
    {
        GameObject go = new GameObject(name, components);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static void BuildInventoryGui(GameObject root)
    {
        GameObject go = Child(root, "InventoryGui");
        GameObject panel = Child(go, "root", typeof(RectTransform));
        panel.SetActive(false);
        GameObject elementPrefab = ElementPrefab();

        InventoryGui gui = go.AddComponent<InventoryGui>();
        gui.m_root = panel;
        gui.m_playerGrid = Child(panel, "PlayerGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();
        gui.m_playerGrid.m_elementPrefab = elementPrefab;
        gui.m_containerGrid = Child(panel, "ContainerGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();
        gui.m_containerGrid.m_elementPrefab = elementPrefab;
        Button(gui.m_containerGrid.gameObject, "$inventory_stackall", gui.OnStackAll);
        gui.m_containerGrid.gameObject.SetActive(false);
    }

    /// <summary>The inventory slot: background, icon, amount, quality, equipped mark, tooltip and input.</summary>
    private static GameObject ElementPrefab()
    {
        GameObject prefab = GameObject.CreatePrefab("InventoryElement");
        prefab.AddComponent<Image>();
        InventoryElement element = prefab.AddComponent<InventoryElement>();
        prefab.AddComponent<UIInputHandler>();
        element.m_tooltip = prefab.AddComponent<UITooltip>();
        element.m_icon = Child(prefab, "icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        element.m_amount = Child(prefab, "amount", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
        element.m_quality = Child(prefab, "quality", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
        element.m_equiped = Child(prefab, "equiped", typeof(RectTransform), typeof(Image)).GetComponent<Image>();

        GameObject tooltip = GameObject.CreatePrefab("InventoryTooltip");
        Child(tooltip, "Topic", typeof(RectTransform), typeof(Text));
        Child(tooltip, "Text", typeof(RectTransform), typeof(Text));
        element.m_tooltip.m_tooltipPrefab = tooltip;
        return prefab;
    }

    private static void BuildMenu(GameObject root)
    {
        GameObject go = Child(root, "Menu");
        GameObject menuRoot = Child(go, "root", typeof(RectTransform));
        menuRoot.SetActive(false);
        Menu menu = go.AddComponent<Menu>();
        menu.m_root = menuRoot;
        menu.m_menuDialog = Child(menuRoot, "MenuDialog", typeof(RectTransform));
        Button(menu.m_menuDialog, "Continue", menu.Hide);
        Button(menu.m_menuDialog, "Logout", menu.OnLogout);
    }

    private static void Button(GameObject parent, string label, UnityEngine.Events.UnityAction onClick)
    {
        string text = Localization.instance.Localize(label);
        GameObject go = Child(parent, text, typeof(RectTransform), typeof(Image), typeof(Button));
        go.GetComponent<Button>().onClick.AddListener(onClick);
        Child(go, "Text", typeof(RectTransform), typeof(Text)).GetComponent<Text>().text = text;
    }
}
