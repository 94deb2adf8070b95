/*
 * Adds a "Mod Config" entry to the pause menu and opens a panel that lists every registered config
 * page. Pages are added with Register before Open builds the panel. Each Open rebuilds the panel
 * from scratch, sized to the page count, with ClientSession.Status shown above one button per
 * page. A Harmony postfix on Menu.Show adds the entry button to the menu dialog and skips it when
 * a child with that name already exists. Open and Close share the one panel field, so at most one
 * launcher panel is open at a time.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ItemFavoriteFramework
{
    /// <summary>
    /// The "Mod Config" button of the pause menu and the panel it opens: the server link's status and a
    /// button per registered page.
    /// </summary>
    internal static class ConfigUILauncher
    {
        private const float Width = 420f;

        /// <summary>
        /// Kept in registration order, with no duplicate check, so registering a name twice shows
        /// two buttons.
        /// </summary>
        private static readonly List<KeyValuePair<string, Action>> pages = new List<KeyValuePair<string, Action>>();
        private static GameObject panel;

        internal static void Register(string name, Action open)
        {
            pages.Add(new KeyValuePair<string, Action>(name, open));
        }

        internal static void Open()
        {
            // Destroys any open panel first, so a second Open replaces the panel instead of
            // stacking another.
            Close();
            // The height is 124 plus 44 per page. With 3 pages it is 256, which holds rows at y
            // 100, 144 and 188, each 36 high.
            panel = ConfigUI.CreatePanel(ConfigUI.L("$iff_modconfig_title", "Mod Config"), Width, 124f + pages.Count * 44f,
                out Transform root);
            ConfigUI.AddCloseX(root, Width, Close);
            ConfigUI.AddText(root, 24f, 58f, Width - 48f, 30f, ClientSession.Status, 14, TextAnchor.MiddleCenter);

            for (int i = 0; i < pages.Count; i++)
            {
                // The action is copied to a local so each click handler keeps its own page.
                // Capturing i would give pages.Count once the loop ends.
                Action open = pages[i].Value;
                ConfigUI.AddButton(root, 24f, 100f + i * 44f, Width - 48f, pages[i].Key, () =>
                {
                    // Closing first leaves only the chosen page's UI on screen.
                    Close();
                    open();
                }, 36f);
            }
        }

        internal static void Close()
        {
            if (panel != null) UnityEngine.Object.Destroy(panel);
            panel = null;
        }
    }

    /// <summary>
    /// Showing the pause menu adds the "Mod Config" button to its dialog, once.
    /// </summary>
    [HarmonyPatch(typeof(Menu), nameof(Menu.Show))]
    internal static class MenuShow
    {
        private const string ButtonName = "IFF_ModConfig";

        private static void Postfix()
        {
            GameObject dialog = Menu.instance != null ? Menu.instance.m_menuDialog : null;
            // The named child marks a button added earlier, so repeated Show calls never add a
            // second one.
            if (dialog == null || dialog.transform.Find(ButtonName) != null) return;

            // The name is set after creation so the Find check above can recognise this button
            // next time.
            ConfigUI.AddButton(dialog.transform, 0f, 0f, 200f, ConfigUI.L("$iff_modconfig_button", "Mod Config"),
                ConfigUILauncher.Open, 36f).name = ButtonName;
        }
    }
}
