using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ItemFavoriteFramework.Tests
{
    /// <summary>
    /// A stand-in world with the plug-in loaded as the loader loads it, once per test process; each test gets
    /// its own new character in single player, and leaves the world when it ends.
    /// </summary>
    public abstract class WorldTest : IDisposable
    {
        internal static readonly string DataDir = Path.Combine(Path.GetTempPath(), "iff-tests-" + Guid.NewGuid().ToString("N"));
        private static bool loaded;

        protected readonly string Character = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);

        protected WorldTest()
        {
            Load();
            MessageHud.s_messages.Clear();
            StartWorld();
        }

        internal static void Load()
        {
            if (loaded) return;
            loaded = true;
            Paths.SetDataFolder(DataDir);
            Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly, typeof(API).Assembly);
        }

        protected void StartWorld()
        {
            GameHost.Start(DataDir, Character, ZNet.Mode.SinglePlayer);
            Frames(3);
        }

        public virtual void Dispose()
        {
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode))) ZInput.SetKey(key, false);
            if (Game.instance != null) GameHost.Quit();
            Frames(1);
        }

        protected static void Frames(int count, float seconds = 0.1f)
        {
            for (int i = 0; i < count; i++) Frame.Run(seconds);
        }

        protected static Player Me => Player.m_localPlayer;
        protected static Inventory Bag => Me.GetInventory();

        protected static ItemDrop.ItemData Item(string prefab, Inventory inventory = null) =>
            (inventory ?? Bag).GetAllItems().First(i => i.m_dropPrefab.name == prefab);

        protected static InventoryGrid PlayerGrid => InventoryGui.instance.m_playerGrid;

        /// <summary>Shows the inventory (if it is not shown) and lets one frame lay out the grids.</summary>
        protected static void ShowInventory()
        {
            if (!InventoryGui.IsVisible()) InventoryGui.instance.Show(null, 1);
            Frames(1);
        }

        /// <summary>Clicks the item's slot with the keys held, as the player does.</summary>
        protected static void Click(ItemDrop.ItemData item, PointerEventData.InputButton button, params KeyCode[] held)
        {
            ShowInventory();
            foreach (KeyCode key in held) ZInput.SetKey(key, true);
            InventoryGrid grid = Bag.ContainsItem(item) ? PlayerGrid : InventoryGui.instance.m_containerGrid;
            grid.Click(item.m_gridPos.x, item.m_gridPos.y, button);
            Frames(1);
            foreach (KeyCode key in held) ZInput.SetKey(key, false);
        }

        protected static string LastMessage => MessageHud.s_messages.LastOrDefault() ?? "";
    }
}
