/*
 * Binds the client settings to the mod's config file in four numbered sections. The ConfigFile is
 * kept in a static field, so BindServerConfig can later add admin-only entries and SaveOnSet can
 * change how the file is saved. The constructor must therefore run before either of them. It also
 * registers the file with ConfigFileWatcher, and a detected edit is passed to
 * ConfigChangeDebouncer, which runs a reload. SaveOnSet turns on saving whenever a value is set,
 * and it refreshes the watcher's stamp after each setting change, so the mod's own writes are not
 * read back as edits.
 */
using System;
using BepInEx.Configuration;
using ItemFavoriteFramework.Common;
using UnityEngine;

namespace ItemFavoriteFramework
{
    // ----------------------------------------------------------------------
    // The marking, display and config-file settings, and the server settings' binder.
    // ----------------------------------------------------------------------
    internal class ValConfig
    {
        /// <summary>
        /// Static, and set only by the constructor; a second ValConfig would replace it and rebind
        /// every static entry below.
        /// </summary>
        private static ConfigFile configFile;
        /// <summary>
        /// Set the first time saving is turned on, so the SettingChanged handler is attached at
        /// most once, however often SaveOnSet(true) is called.
        /// </summary>
        private static bool stampOnSave;

        internal static ConfigEntry<KeyboardShortcut> FavoritingModifierKeybind1;
        internal static ConfigEntry<KeyboardShortcut> FavoritingModifierKeybind2;
        internal static ConfigEntry<KeyboardShortcut> TrashModifierKeybind;
        internal static ConfigEntry<bool> AllowMarkingInContainers;
        internal static ConfigEntry<bool> MiddleClickTrash;
        internal static ConfigEntry<bool> PreventAutoPickupOfTrash;
        internal static ConfigEntry<bool> ProtectFavoritesFromStackAll;
        internal static ConfigEntry<bool> DisplayTooltipHint;
        internal static ConfigEntry<Color> BorderColorFavoritedItem;
        internal static ConfigEntry<Color> BorderColorFavoritedSlot;
        internal static ConfigEntry<Color> BorderColorTrashFlaggedItem;
        internal static ConfigEntry<Color> IconOverlayTrashFlaggedItem;
        /// <summary>
        /// Both timing entries carry an AcceptableValueRange, which BepInEx uses to clamp values: a
        /// ConfigApplyDelay of 60 in the file is held at 30, and a poll interval of 0.5 is raised
        /// to 1.
        /// </summary>
        internal static ConfigEntry<float> ConfigApplyDelay;
        internal static ConfigEntry<float> ConfigPollIntervalSeconds;

        internal ValConfig(ConfigFile cfg)
        {
            configFile = cfg;

            FavoritingModifierKeybind1 = cfg.Bind("1 - Keybinds", "FavoritingModifierKeybind1", new KeyboardShortcut(KeyCode.LeftAlt),
                "Hold this and left click an item to favorite it, or right click a slot of your inventory to favorite the slot.");
            FavoritingModifierKeybind2 = cfg.Bind("1 - Keybinds", "FavoritingModifierKeybind2", new KeyboardShortcut(KeyCode.RightAlt),
                "A second key that does the same as FavoritingModifierKeybind1; set it to None to turn it off.");
            TrashModifierKeybind = cfg.Bind("1 - Keybinds", "TrashModifierKeybind", new KeyboardShortcut(KeyCode.LeftControl),
                "Hold this together with FavoritingModifierKeybind1 and left click an item to flag it as trash.");

            AllowMarkingInContainers = cfg.Bind("2 - Behaviour", "AllowMarkingInContainers", true,
                "Allow favoriting and trash-flagging items inside an open container.");
            MiddleClickTrash = cfg.Bind("2 - Behaviour", "MiddleClickTrash", true,
                "Hold a favoriting modifier and middle click an item to flag it as trash.");
            PreventAutoPickupOfTrash = cfg.Bind("2 - Behaviour", "PreventAutoPickupOfTrash", true,
                "Do not pick up trash-flagged items automatically.");
            ProtectFavoritesFromStackAll = cfg.Bind("2 - Behaviour", "ProtectFavoritesFromStackAll", true,
                "Place stacks leaves favorited items and items in favorited slots in your inventory.");

            DisplayTooltipHint = cfg.Bind("3 - Visuals", "DisplayTooltipHint", true,
                "Add a line to the tooltip of favorited and trash-flagged items.");
            BorderColorFavoritedItem = cfg.Bind("3 - Visuals", "BorderColorFavoritedItem", new Color(1f, 0.8f, 0.2f),
                "Border colour of a slot holding a favorited item.");
            BorderColorFavoritedSlot = cfg.Bind("3 - Visuals", "BorderColorFavoritedSlot", new Color(0.3f, 0.65f, 1f),
                "Border colour of a favorited slot.");
            BorderColorTrashFlaggedItem = cfg.Bind("3 - Visuals", "BorderColorTrashFlaggedItem", new Color(0.85f, 0.2f, 0.2f),
                "Border colour of a slot holding a trash-flagged item.");
            IconOverlayTrashFlaggedItem = cfg.Bind("3 - Visuals", "IconOverlayTrashFlaggedItem", new Color(0.6f, 0f, 0f, 0.35f),
                "Colour laid over the icon of a trash-flagged item; an alpha of 0 turns it off.");

            ConfigApplyDelay = cfg.Bind("4 - Config file", "ConfigApplyDelay", 1f,
                new ConfigDescription("Seconds to wait after the last edit of this file before applying it.",
                    new AcceptableValueRange<float>(0f, 30f)));
            ConfigPollIntervalSeconds = cfg.Bind("4 - Config file", "ConfigPollIntervalSeconds", 5f,
                new ConfigDescription("Seconds between checks of this file for edits.",
                    new AcceptableValueRange<float>(1f, 300f)));

            // The callback ignores the path it is given and hands cfg.Reload to the debouncer with
            // cfg as its key, so the reload runs through the debouncer rather than directly on
            // each detected change.
            ConfigFileWatcher.Register(cfg.ConfigFilePath, path => ConfigChangeDebouncer.Schedule(cfg, cfg.Reload));
        }

        /// <summary>
        /// The bool overload has no value range; IsAdminOnly marks the entry as a server setting
        /// for configuration-manager tools.
        /// </summary>
        internal static ConfigEntry<bool> BindServerConfig(string category, string key, bool value, string description)
        {
            return configFile.Bind(category, key, value, new ConfigDescription(description, null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// T must be IComparable because AcceptableValueRange compares values against min and max;
        /// advanced only sets the IsAdvanced display flag.
        /// </summary>
        internal static ConfigEntry<T> BindServerConfig<T>(string category, string key, T value, string description,
            bool advanced, T min, T max) where T : IComparable
        {
            return configFile.Bind(category, key, value, new ConfigDescription(description, new AcceptableValueRange<T>(min, max),
                new ConfigurationManagerAttributes { IsAdminOnly = true, IsAdvanced = advanced }));
        }

        /// <summary>Whether setting a value saves the file. The mod's own saves are not read back as edits.</summary>
        internal static void SaveOnSet(bool on)
        {
            // The flag is applied on every call, including when saving is turned off.
            configFile.SaveOnConfigSet = on;
            // Turning saving off returns here, but a handler attached by an earlier call stays
            // attached.
            if (!on || stampOnSave) return;
            stampOnSave = true;
            // The handler refreshes the stamp after each setting change, so the watcher does not
            // report the mod's own saves as external edits.
            configFile.SettingChanged += (_, __) => ConfigFileWatcher.RefreshStamp(configFile.ConfigFilePath);
            // Refreshing once immediately records the file's current state, which covers changes
            // made before the handler was attached.
            ConfigFileWatcher.RefreshStamp(configFile.ConfigFilePath);
        }
    }
}
