/*
 * A single test checks what loading the plug-in leaves behind. It compares the exact set of game
 * methods hooked by the plug-in's Harmony patches and looks for the log lines from its
 * transpilers. It also checks for a config file with seven numbered sections and loot rolls off,
 * for its console commands, and for a client session that is welcomed within a few frames.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Xunit;

namespace ItemFavoriteFramework.Tests
{
    public class StartTests : WorldTest
    {
        [Fact]
        public void LoaderStartsThePluginWithEveryPatchSettingAndCommand()
        {
            // Every method the plug-in's patch classes name was patched, and the transpilers found their pattern.
            var patched = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(ItemFavoriteFramework.PluginGUID))
                .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToList();
            // Compared as sorted "Type.Method" names, so any missing or extra patch fails the test
            // whatever order Harmony reports them in.
            Assert.Equal(new[] { "Game.SpawnPlayer", "Humanoid.Pickup", "InventoryGrid.OnLeftDown", "InventoryGrid.OnRightDown",
                "InventoryGrid.UpdateGui", "InventoryGui.DoCrafting", "InventoryGui.Show", "Inventory.StackAll", "ItemData.GetTooltip",
                "ItemDrop.AutoStackItems", "ItemDrop.GetHoverText", "ItemDrop.Pickup", "ItemDrop.RequestOwn", "ItemDrop.RPC_RequestOwn",
                "Menu.Show", "Player.AutoPickup", "Player.Load", "ZNet.Disconnect", "ZNet.OnNewConnection", "ZNet.Shutdown" }
                .OrderBy(n => n), patched);
            // No log line may contain "no longer", and both transpiler targets must report being
            // patched.
            Assert.DoesNotContain(ManualLogSource.Lines, l => l.Contains("no longer"));
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("Patched Inventory.StackAll"));
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("Patched Player.AutoPickup"));

            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, ItemFavoriteFramework.PluginGUID + ".cfg"));
            // Section headers run from "[1 - " through "[7 - ".
            for (int section = 1; section <= 7; section++) Assert.Contains("[" + section + " - ", cfg);
            Assert.Contains("EnableLootRolls = false", cfg);

            foreach (string command in new[] { "iff-wishlist", "iff-import-qss", "iff-clear-favorites", "iff-clear-trash",
                "iff-clear-slots", "iff-clear-wishlist", "need", "greed", "pass" })
                Assert.True(Terminal.commands.ContainsKey(command), command);

            // Every frame runs WorldTick: in single player the link probe answers at once.
            Frames(3);
            // Three frames are enough for the local session to be welcomed.
            Assert.True(ClientSession.Welcomed);
        }
    }
}
