/*
 * BepInEx plugin entry point that depends on Jotunn. On Awake it binds the main and loot settings,
 * adds localizations and terminal commands, starts the config-file watcher and applies every
 * Harmony patch in this assembly. It then registers the wishlist click handler and config panel,
 * and turns on save-on-set last. Update runs the world tick every frame.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ItemFavoriteFramework.Common;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Reflection;
using UnityEngine;

namespace ItemFavoriteFramework
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    internal class ItemFavoriteFramework : BaseUnityPlugin
    {
        public const string PluginGUID = "BralaDex.ItemFavoriteFramework";
        public const string PluginName = "ItemFavoriteFramework";
        public const string PluginVersion = "1.0.0";

        #region [Declarations]

        /// <summary>
        /// Set to the plugin's logger at the start of Awake, so it is null before then.
        /// </summary>
        internal static ManualLogSource Log;

        internal ValConfig cfg;

        public static CustomLocalization Localization = LocalizationManager.Instance.GetLocalization();
        public static AssetBundle EmbeddedResourceBundle = null;

        #endregion
        public void Awake()
        {
            Log = Logger;
            cfg = new ValConfig(Config);
            LootConfig.Bind(Config);

            LocalizationLoader.AddLocalizations();

            TerminalManager.Init();

            ConfigFileWatcher.Initialize();

            // PatchAll scans the whole assembly, so any Harmony-annotated class in it is applied
            // here at once.
            new Harmony(PluginGUID).PatchAll(typeof(ItemFavoriteFramework).Assembly);
            ItemClickHandlers.Add(WishlistPatches.HandleClick);
            ConfigUILauncher.Register("Wishlist", WishlistPanel.Open);

            ValConfig.SaveOnSet(true);
        }

        private void Update()
        {
            WorldTick.Run();
        }
    }
}
