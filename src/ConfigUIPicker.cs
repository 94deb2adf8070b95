/*
 * Shows a searchable list of string options and passes the chosen one to a callback. ShowPicker
 * builds the panel, title, close button and search input once, then calls Fill. Fill runs again
 * whenever the input reports new search text. Fill destroys and rebuilds only the inner list
 * container, so the panel and the search field stay in place. The panel and list fields are
 * shared, so only one picker exists at a time, and Close clears both. At most MaxShown matches get
 * buttons, and a count line summarises the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ItemFavoriteFramework
{
    /// <summary>
    /// A panel listing options as buttons, filtered by a search field; a pick calls back and closes the panel.
    /// </summary>
    internal static class ConfigUIPicker
    {
        /// <summary>
        /// Layout in panel units. The list starts below the search row at y 104, and each option
        /// row takes 32.
        /// </summary>
        private const float Width = 460f, Height = 600f, ListY = 104f, RowHeight = 32f;

        /// <summary>Buttons shown at once; the rest are counted below them.</summary>
        private const int MaxShown = 14;

        private static GameObject panel, list;

        internal static void ShowPicker(string title, IList<string> options, string current, Action<string> onPicked)
        {
            // Destroys any picker already open, so a new ShowPicker replaces it.
            Close();
            panel = ConfigUI.CreatePanel(title, Width, Height, out Transform root);
            panel.name = "IFF_Picker";
            ConfigUI.AddCloseX(root, Width, Close);
            ConfigUI.AddText(root, 24f, 58f, 90f, 34f, ConfigUI.L("$iff_picker_search", "Search"));
            ConfigUI.AddInput(root, 114f, 58f, Width - 138f, 34f, "Search", "",
                search => Fill(root, options, search, current, onPicked));
            // The first fill uses an empty search, which matches every option.
            Fill(root, options, "", current, onPicked);
        }

        private static void Fill(Transform root, IList<string> options, string search, string current,
            Action<string> onPicked)
        {
            // Only the list is replaced, so the search input keeps its text while the results
            // change.
            if (list != null) UnityEngine.Object.Destroy(list);
            // With a panel height of 600, the list area is 600 - 104 - 24 = 472 high.
            list = ConfigUI.NewRect("Options", root, 24f, ListY, Width - 48f, Height - ListY - 24f);

            // Case-insensitive substring match in the original option order. A null search counts
            // as empty and keeps every option.
            List<string> visible = options
                .Where(o => o.IndexOf(search ?? "", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            for (int i = 0; i < visible.Count && i < MaxShown; i++)
            {
                // A local copy, so each button's handler reports its own option rather than the
                // loop index.
                string option = visible[i];
                // Rows sit at y 0, 32, 64 and so on. Each button is 28 high, which leaves a 4-unit
                // gap.
                GameObject button = ConfigUI.AddButton(list.transform, 0f, i * RowHeight, Width - 48f, option, () =>
                {
                    Close();
                    onPicked(option);
                }, RowHeight - 4f);
                // The current value is matched by exact string equality and tinted orange. It gets
                // no tint if it is filtered out or falls past the first 14 rows.
                if (option == current) button.GetComponent<UnityEngine.UI.Image>().color = GUIManager.Instance.ValheimOrange;
            }

            // For example, 20 matches show 14 buttons and then "+ 6 more" at y 448.
            if (visible.Count > MaxShown)
            {
                ConfigUI.AddText(list.transform, 0f, MaxShown * RowHeight, Width - 48f, 26f,
                    "+ " + (visible.Count - MaxShown) + " " + ConfigUI.L("$iff_picker_more", "more"),
                    14, TextAnchor.MiddleCenter);
            }
        }

        internal static void Close()
        {
            if (panel != null) UnityEngine.Object.Destroy(panel);
            panel = null;
            // The list is a child of the panel and is destroyed with it, so its reference is
            // cleared as well.
            list = null;
        }
    }
}
