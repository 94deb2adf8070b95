// The host's eyes: prints the inventory grids (each slot's item and the plug-in's IFF_* overlays) and every open
// panel's texts, buttons, toggles and fields under Jotunn's CustomGUIFront, the pause menu and the inventory screen.

using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Prints a snapshot of the screen for "!screen", between two separator lines. It shows the
    /// grids when the inventory is visible, then each active panel under CustomGUIFront, the pause
    /// menu and the chest's controls.
    /// </summary>
    internal static class ScreenPrinter
    {
        private static void Out(string text) => System.Console.WriteLine(text);

        internal static void Print()
        {
            Out("[Screen] ----------------------------------------");
            Player player = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            // Grids print only while the inventory is visible; otherwise the output says how to
            // show it.
            if (player == null || gui == null) Out("  no local player");
            else if (!InventoryGui.IsVisible()) Out("  inventory hidden (!press Tab shows it)");
            else
            {
                Out("  dragging: " + (gui.m_dragGo != null ? "yes" : "no"));
                PrintGrid("player grid", gui.m_playerGrid);
                if (gui.m_currentContainer != null) PrintGrid("chest grid", gui.m_containerGrid);
            }

            // Each active direct child of the front GUI prints as its own panel under its object
            // name, e.g. "panel IFF_Panel Companion".
            foreach (Transform panel in Children(Jotunn.Managers.GUIManager.CustomGUIFront.transform))
                PrintPanel("panel " + panel.gameObject.name, panel);
            if (Menu.IsVisible()) PrintPanel("pause menu", Menu.instance.m_root.transform);
            // Prints the chest grid's other children, skipping the slot elements that PrintGrid
            // already listed.
            if (gui != null && gui.m_currentContainer != null && InventoryGui.IsVisible())
                PrintPanel("chest controls", gui.m_containerGrid.transform, skip: t => t.GetComponent<InventoryElement>() != null);
            Out("[Screen] ----------------------------------------");
        }

        private static IEnumerable<Transform> Children(Transform t) =>
            Enumerable.Range(0, t.childCount).Select(t.GetChild).Where(c => c != null && c.gameObject.activeInHierarchy).ToList();

        private static void PrintGrid(string title, InventoryGrid grid)
        {
            Inventory inventory = grid.GetInventory();
            // A grid with no elements yet is reported as not drawn instead of being listed.
            if (inventory == null || grid.m_elements.Count == 0) { Out("  " + title + ": not drawn yet"); return; }
            Out("  " + title + " (" + inventory.GetWidth() + "x" + inventory.GetHeight() + "):");
            int empty = 0;
            foreach (InventoryElement element in grid.m_elements)
            {
                ItemDrop.ItemData item = inventory.GetItemAt(element.Position.x, element.Position.y);
                // Overlays are active Images whose object name starts with "IFF_", printed with
                // their RGBA colour in hex and their sprite's name when there is one.
                List<string> marks = element.GetComponentsInChildren<Image>()
                    .Where(i => i.gameObject.name.StartsWith("IFF_") && i.isActiveAndEnabled)
                    .Select(i => i.gameObject.name + " #" + ColorUtility.ToHtmlStringRGBA(i.color)
                        + (i.sprite != null && !string.IsNullOrEmpty(i.sprite.name) ? " (" + i.sprite.name + ")" : "")).ToList();
                // Slots with neither an item nor an overlay are only counted, which keeps the
                // listing short.
                if (item == null && marks.Count == 0) { empty++; continue; }
                string what = item == null ? "empty"
                    : Program.L(item.m_shared.m_name) + " x" + item.m_stack + " q" + item.m_quality + (element.m_equiped.enabled ? " equipped" : "");
                Out("    (" + element.Position.x + "," + element.Position.y + ") " + what + (marks.Count > 0 ? "  marks: " + string.Join(", ", marks) : ""));
            }
            Out("    " + empty + " empty slot(s) without marks");
        }

        private static void PrintPanel(string title, Transform root, System.Func<Transform, bool> skip = null)
        {
            Out("  " + title + ":");
            List<string> line = new List<string>();
            Walk(root, line, skip, false);
            Flush(line);
        }

        private static void Flush(List<string> line)
        {
            if (line.Count > 0) Out("    " + string.Join("  ", line));
            line.Clear();
        }

        /// <summary>Controls and texts in order; the items of one row ("Row", "Roll") print on one line, others each on their own.</summary>
        private static void Walk(Transform t, List<string> line, System.Func<Transform, bool> skip, bool inRow)
        {
            // skip drops the whole subtree, not just this object.
            if (skip != null && skip(t)) return;
            Button button = t.GetComponent<Button>();
            Toggle toggle = t.GetComponent<Toggle>();
            InputField field = t.GetComponent<InputField>();
            Text text = t.GetComponent<Text>();
            Image icon = t.gameObject.name == "Icon" ? t.GetComponent<Image>() : null;
            // A "Row" or "Roll" starts its own line only when not already inside one, so nested
            // rows join the outer row's line.
            bool row = !inRow && (t.gameObject.name == "Row" || t.gameObject.name == "Roll");
            if (row) Flush(line);

            string item = null;
            // The first match wins: button, toggle, field, non-empty text, then an "Icon" image
            // with a sprite. A button that is not interactable is marked "(off)"; toggles print
            // only their state, with the label coming from a sibling Text.
            if (button != null && button.isActiveAndEnabled) item = "[" + Label(button) + "]" + (button.interactable ? "" : "(off)");
            else if (toggle != null && toggle.isActiveAndEnabled) item = toggle.isOn ? "[x]" : "[ ]";
            else if (field != null && field.isActiveAndEnabled)
                item = "<" + (Program.FieldLabel(field) ?? Strip(t.gameObject.name, "Input")) + ": \"" + field.text + "\">";
            else if (text != null && text.isActiveAndEnabled && text.text.Length > 0) item = "\"" + text.text.Replace("\n", " / ") + "\"";
            else if (icon != null && icon.isActiveAndEnabled && icon.sprite != null) item = "{" + icon.sprite.name + "}";

            // Outside rows each item is its own line; inside a row, items collect until the row
            // ends.
            if (item != null)
            {
                line.Add(item);
                if (!inRow && !row) Flush(line);
                // Controls are leaves; descending into them would print a button's label Text a
                // second time.
                if (button != null || toggle != null || field != null) return;
            }

            foreach (Transform child in Children(t)) Walk(child, line, skip, inRow || row);
            if (row) Flush(line);
        }

        /// <summary>
        /// "Input Name" gives "Name", a bare "Input" gives "", and any other name stays as it is.
        /// </summary>
        private static string Strip(string name, string prefix) =>
            name.StartsWith(prefix + " ") ? name.Substring(prefix.Length + 1) : name == prefix ? "" : name;

        /// <summary>A button's label: the first Text under it.</summary>
        internal static string Label(Button button)
        {
            // Falls back to the object name when no Text lies under the button.
            Text text = button.GetComponentInChildren<Text>();
            return text != null ? text.text : button.gameObject.name;
        }
    }
}
