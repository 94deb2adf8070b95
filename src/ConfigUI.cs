/*
 * Builds the framework's uGUI panels in code, placing each object by its top-left corner.
 * CreatePanel makes a panel with its title, CreateScroll adds an area whose content starts empty,
 * and each NewLayoutRow call appends a row below the earlier ones and grows that content. The row
 * builders then fill one such row with a label Text followed by its control, reading the row's
 * height from its RectTransform. Controls keep their state in closures, such as the cycle index or
 * the picked value, and report each change through the caller's callback.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ItemFavoriteFramework
{
    /// <summary>
    /// The builders of the mod's panels: every element is placed top-left-anchored at (x, -y) in its parent.
    /// Buttons are named "Button &lt;label&gt;" with their label in a Text child; a row's control is named
    /// after the row's label ("Toggle …", "Cycle …", "Pick …", "Input …") beside a Text holding the label.
    /// </summary>
    internal static class ConfigUI
    {
        /// <summary>The translation of a token, or the fallback when the table does not know it.</summary>
        internal static string L(string token, string fallback = null)
        {
            // Without a Localization instance, the token itself is used. L("$iff_wishlist_any",
            // "Any") gives "Any" when the table returns the token unchanged or an empty string;
            // with no fallback, the token comes back.
            string text = Localization.instance != null ? Localization.instance.Localize(token) : token;
            return string.IsNullOrEmpty(text) || text == token ? fallback ?? token : text;
        }

        /// <summary>A wood panel in the middle of the front GUI, with its title.</summary>
        internal static GameObject CreatePanel(string title, float width, float height, out Transform root)
        {
            // Centred on the front GUI and draggable; the name "IFF_Panel <title>" is what the
            // host prints panels by.
            GameObject panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height, draggable: true);
            panel.name = "IFF_Panel " + title;
            root = panel.transform;
            // The title spans the full width, 12 below the top.
            AddText(root, 0f, 12f, width, 36f, title, 22, TextAnchor.MiddleCenter, GUIManager.Instance.ValheimYellow);
            return panel;
        }

        internal static void AddCloseX(Transform root, float width, Action onClose)
        {
            // A 36-wide button whose right edge sits 12 in from the panel's right edge (width - 48
            // + 36), 12 from the top.
            AddButton(root, width - 48f, 12f, 36f, "×", onClose, 36f).name = "Button Close";
        }

        internal static GameObject NewRect(string name, Transform parent, float x, float y, float w, float h)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            // With false, SetParent keeps the local values set below instead of preserving a world
            // position.
            rect.SetParent(parent, false);
            // Anchors and pivot all at the top-left, so anchoredPosition (x, -y) places the
            // element's top-left corner x to the right and y down from the parent's top-left.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            return go;
        }

        internal static Text AddText(Transform parent, float x, float y, float w, float h, string text,
            int fontSize = 14, TextAnchor alignment = TextAnchor.MiddleLeft, Color? color = null)
        {
            Text t = NewRect("Text", parent, x, y, w, h).AddComponent<Text>();
            t.text = text;
            t.fontSize = fontSize;
            t.alignment = alignment;
            t.color = color ?? Color.white;
            t.supportRichText = true;
            // Texts are not raycast targets, so pointer hits go to the graphics behind them.
            t.raycastTarget = false;
            return t;
        }

        internal static GameObject AddButton(Transform parent, float x, float y, float w, string label, Action onClick,
            float height = 30f)
        {
            GameObject go = NewRect("Button " + label, parent, x, y, w, height);
            Image image = go.AddComponent<Image>();
            image.color = new Color(0.3f, 0.22f, 0.14f, 0.95f);
            Button button = go.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => onClick());
            // The label Text fills the whole button, centred, and is what ScreenPrinter.Label and
            // PressButton read.
            AddText(go.transform, 0f, 0f, w, height, label, 15, TextAnchor.MiddleCenter);
            return go;
        }

        internal static Toggle AddToggle(Transform parent, float x, float y, float size, bool isOn, Action<bool> onChanged)
        {
            GameObject go = NewRect("Toggle", parent, x, y, size, size);
            Image box = go.AddComponent<Image>();
            box.color = new Color(0f, 0f, 0f, 0.5f);
            // The checkmark is inset 4 on every side and is the graphic the toggle shows when on.
            Image check = NewRect("Checkmark", go.transform, 4f, 4f, size - 8f, size - 8f).AddComponent<Image>();
            check.color = GUIManager.Instance.ValheimOrange;
            Toggle toggle = go.AddComponent<Toggle>();
            toggle.targetGraphic = box;
            toggle.graphic = check;
            // Set without notifying, so the initial state does not call onChanged.
            toggle.SetIsOnWithoutNotify(isOn);
            toggle.onValueChanged.AddListener(on => onChanged(on));
            return toggle;
        }

        /// <summary>
        /// Reads the height from the row's RectTransform; the row must have one, as NewLayoutRow's
        /// rows do.
        /// </summary>
        private static float RowHeight(Transform row) => ((RectTransform)row).sizeDelta.y;

        internal static void AddToggleRow(Transform row, float width, float labelW, string label, bool isOn,
            Action<bool> onChanged)
        {
            float h = RowHeight(row);
            AddText(row, 0f, 0f, labelW, h, label);
            // Centres the 24-high box vertically: in a 32-high row it sits at y 4.
            AddToggle(row, labelW, (h - 24f) / 2f, 24f, isOn, onChanged).gameObject.name = "Toggle " + label;
        }

        /// <summary>A button showing the selected option; each press moves to the next one.</summary>
        internal static void AddEnumCycleRow(Transform row, float width, float labelW, float ctrlW, string label,
            string[] options, int selected, Action<int> onChanged)
        {
            float h = RowHeight(row);
            AddText(row, 0f, 0f, labelW, h, label);
            Text shown = null;
            // The first label is options[selected], so selected must be a valid index into
            // options.
            GameObject button = AddButton(row, labelW, 2f, ctrlW, options[selected], () =>
            {
                // Wraps around: with four options, a press at index 3 goes back to 0. The captured
                // selected holds the state between presses.
                selected = (selected + 1) % options.Length;
                shown.text = options[selected];
                onChanged(selected);
            }, h - 4f);
            button.name = "Cycle " + label;
            // shown is set after the button exists but before any press can run the closure that
            // uses it.
            shown = button.GetComponentInChildren<Text>();
        }

        /// <summary>
        /// A label with "+", then one field with "x" per value. The values list is edited in place;
        /// adding or removing calls rerender. With options, "+" picks the new value from them.
        /// </summary>
        internal static void AddStringListEditor(Transform content, float width, string label, List<string> values,
            Action rerender, Func<IList<string>> options = null)
        {
            // The editor draws the list as it is now; after adding or removing a value it calls
            // rerender instead of changing the rows itself.
            Transform head = NewLayoutRow(content, width, 34f).transform;
            AddText(head, 0f, 0f, width - 50f, 34f, label);
            AddButton(head, width - 44f, 2f, 36f, "+", () =>
            {
                // Without options, "+" appends an empty value at once; with them, it opens the
                // picker and appends only once a value is picked.
                if (options == null)
                {
                    values.Add("");
                    rerender();
                    return;
                }

                ConfigUIPicker.ShowPicker(label, options(), "", picked =>
                {
                    values.Add(picked);
                    rerender();
                });
            }, 30f).name = "Button Add " + label;

            for (int i = 0; i < values.Count; i++)
            {
                // A copy of the loop index, so each row's closures keep their own index.
                int index = i;
                Transform row = NewLayoutRow(content, width, 32f).transform;
                // Fields are named "Input <label> <n>", counting from 1, and each edit writes
                // straight into values.
                AddInput(row, 24f, 1f, width - 76f, 30f, label + " " + (i + 1), values[i], text => values[index] = text);
                AddButton(row, width - 44f, 1f, 36f, "x", () =>
                {
                    // Removing shifts the later values down one place, so the other rows' indices
                    // match their values again only once rerender rebuilds them.
                    values.RemoveAt(index);
                    rerender();
                }, 30f).name = "Button Remove " + label + " " + (i + 1);
            }
        }

        /// <summary>A label and a button showing the current value that opens the picker over the options.</summary>
        internal static void AddPickerRow(Transform row, float width, float labelW, float ctrlW, string label,
            string current, Func<IList<string>> options, Action<string> onPicked, string emptyText)
        {
            float h = RowHeight(row);
            AddText(row, 0f, 0f, labelW, h, label);
            Text shown = null;
            // An empty current shows emptyText, or the translated "Any" when that is null.
            GameObject button = AddButton(row, labelW, 2f, ctrlW,
                string.IsNullOrEmpty(current) ? emptyText ?? L("$iff_wishlist_any", "Any") : current,
                () => ConfigUIPicker.ShowPicker(label, options(), current, picked =>
                {
                    // current is updated so the next opening of the picker starts at the last
                    // pick.
                    current = picked;
                    shown.text = picked;
                    onPicked(picked);
                }), h - 4f);
            button.name = "Pick " + label;
            shown = button.GetComponentInChildren<Text>();
        }

        internal static void AddTextFieldRow(Transform row, float width, float labelW, float ctrlW, string label,
            string current, Action<string> onChanged)
        {
            float h = RowHeight(row);
            AddText(row, 0f, 0f, labelW, h, label);
            // The field is named "Input <label>", sits 2 below the row's top and is 4 shorter than
            // the row.
            AddInput(row, labelW, 2f, ctrlW, h - 4f, label, current, onChanged);
        }

        internal static InputField AddInput(Transform parent, float x, float y, float w, float h, string name,
            string current, Action<string> onChanged)
        {
            GameObject go = NewRect("Input " + name, parent, x, y, w, h);
            go.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
            InputField field = go.AddComponent<InputField>();
            // The text component is attached before the text is set, and onChanged is hooked only
            // afterwards, so filling in current does not call it.
            field.textComponent = AddText(go.transform, 6f, 0f, w - 12f, h, current ?? "");
            field.text = current ?? "";
            field.onValueChanged.AddListener(text => onChanged(text));
            return field;
        }

        internal static void AddHeaderRow(Transform row, float width, string title,
            TextAnchor alignment = TextAnchor.MiddleLeft)
        {
            // A full-width, 18-point yellow title.
            AddText(row, 0f, 0f, width, RowHeight(row), title, 18, alignment, GUIManager.Instance.ValheimYellow);
        }

        /// <summary>An area whose content holds rows stacked from the top (NewLayoutRow); it grows with them.</summary>
        internal static void CreateScroll(Transform parent, float x, float y, float w, float h,
            out Transform content, out float contentWidth)
        {
            GameObject area = NewRect("Scroll", parent, x, y, w, h);
            area.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.25f);
            // The content is inset 4 on each side and starts 0 high; NewLayoutRow grows it.
            contentWidth = w - 8f;
            content = NewRect("Content", area.transform, 4f, 0f, contentWidth, 0f).transform;
        }

        /// <summary>The next row below the content's rows so far.</summary>
        internal static GameObject NewLayoutRow(Transform content, float width, float height)
        {
            RectTransform rect = (RectTransform)content;
            // The content's height so far is the next row's top: with rows 34 and 32 high, the
            // first goes at 0, the second at 34, and the content ends 66 high.
            float y = rect.sizeDelta.y;
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, y + height);
            return NewRect("Row", content, 0f, y, width, height);
        }
    }
}
