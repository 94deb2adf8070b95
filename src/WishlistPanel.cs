/*
 * Builds and drives the wish-list window: a panel with two tabs (the local player's entries and
 * other players' shared lists) plus an editor page for one entry. Open creates the panel chrome,
 * and Render throws away and rebuilds only the body whenever the view or data changes, so button
 * callbacks end by calling Render or Show. BeginEdit copies an entry's stored criteria into
 * editValues as editable text, RenderEditor and AddField draw controls from each provider's schema
 * and write back into that same dictionary, and SaveEdit turns it into JSON criteria again. All
 * state is static, and Open closes any earlier panel first, so one panel exists at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ItemFavoriteFramework;

/// <summary>
/// The wish-list page of the configuration panel.
///
/// A wish is an item plus zero or more quality conditions, and every condition names the
/// provider that defined it. The editor draws its controls from each provider's schema
/// and stores the answer as JSON per provider.
/// </summary>
internal static class WishlistPanel
{
    /// <summary>
    /// Mine and Others are the two tabs; Edit is the single-entry editor, which only BeginEdit
    /// switches to.
    /// </summary>
    private enum View { Mine, Others, Edit }

    /// <summary>One editable field, as the provider described it.</summary>
    private sealed class Field
    {
        /// <summary>
        /// Key is the name under which the value is stored in the provider's JSON; ParseSchema
        /// drops fields whose key is empty.
        /// </summary>
        internal string Key;
        internal string Label;
        /// <summary>
        /// Lower-cased type from the schema; AddField knows enum, multi, pick and bool, and treats
        /// anything else, including the default "text", as a free text field.
        /// </summary>
        internal string Type;

        /// <summary>Value-to-label pairs, in the provider's order.</summary>
        internal readonly List<KeyValuePair<string, string>> Options = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Maps a stored value to its display label; the first matching pair wins, and a value with
        /// no matching option is shown as it is, so "q3" with no options stays "q3".
        /// </summary>
        internal string LabelOf(string value)
        {
            foreach (KeyValuePair<string, string> o in Options)
            {
                if (o.Key == value) return o.Value;
            }

            return value;
        }

        /// <summary>
        /// Inverse of LabelOf, used when a picked or typed label must be stored; an unknown label
        /// is stored unchanged, so free text in a multi list survives.
        /// </summary>
        internal string ValueOf(string label)
        {
            foreach (KeyValuePair<string, string> o in Options)
            {
                if (o.Value == label) return o.Key;
            }

            return label;
        }
    }

    /// <summary>
    /// The body constants mark the scrolling area between the tab buttons, which end at y 92, and
    /// the status line at y 588.
    /// </summary>
    private const float Width = 720f, Height = 660f;
    private const float BodyX = 24f, BodyY = 104f, BodyW = 672f, BodyH = 470f;

    /// <summary>
    /// panel is null whenever the window is closed, which IsOpen relies on; bodyRoot is the
    /// replaceable child that Render rebuilds.
    /// </summary>
    private static GameObject panel, bodyRoot;
    private static Text status;
    private static View view = View.Mine;

    /// <summary>
    /// The entry under edit, a clone for existing entries or a fresh one from the item picker;
    /// editingIsNew picks Add or Update in SaveEdit.
    /// </summary>
    private static WishlistEntry editing;
    private static bool editingIsNew;

    /// <summary>criteria the editor touched, per provider</summary>
    private static Dictionary<string, Dictionary<string, object>> editValues;

    /// <summary>providers whose controls are rendered right now, so saving keeps the rest</summary>
    private static readonly HashSet<string> renderedProviders =
        new HashSet<string>(StringComparer.Ordinal);

    internal static bool IsOpen => panel != null;

    internal static void Toggle()
    {
        if (IsOpen) Close();
        else Open();
    }

    /// <summary>
    /// Opens the wish-list editor - the configured <c>WishlistEditorKey</c>.
    /// Pressing it inside a text field types instead of closing it.
    /// </summary>
    internal static void PollKey()
    {
        // A MainKey of None disables the shortcut entirely.
        KeyCode key = LootConfig.WishlistEditorKey.Value.MainKey;
        if (key == KeyCode.None) return;

        // While the panel is open, a focused text field swallows the key; while it is closed, the
        // key is ignored whenever RollClient reports typing.
        if (IsOpen ? TextFieldFocused() : RollClient.IsTyping()) return;
        if (!ZInput.GetKeyDown(key)) return;
        // Every configured modifier must be held as well; held modifiers that are not configured
        // do not block the toggle.
        foreach (KeyCode modifier in LootConfig.WishlistEditorKey.Value.Modifiers)
        {
            if (!ZInput.GetKey(modifier)) return;
        }

        Toggle();
    }

    /// <summary>
    /// True only when the selected UI object has an InputField that holds keyboard focus; a
    /// selected but unfocused field does not count.
    /// </summary>
    private static bool TextFieldFocused()
    {
        EventSystem es = EventSystem.current;
        GameObject selected = es != null ? es.currentSelectedGameObject : null;
        InputField field = selected != null ? selected.GetComponent<InputField>() : null;
        return field != null && field.isFocused;
    }

    internal static void Open()
    {
        // Without Jotunn's GUI manager or its front canvas nothing can be built, so the call does
        // nothing.
        if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;

        // Closing first makes a second Open replace the old panel rather than stack another, and
        // resets status and bodyRoot.
        Close();
        view = View.Mine;
        editing = null;

        panel = ConfigUI.CreatePanel(ConfigUI.L("$iff_wishlist_title", "Wishlist"), Width, Height, out Transform root);
        ConfigUI.AddCloseX(root, Width, Close);

        WishlistData data;
        // Without a local player or a readable store only a message is shown: no tabs, no body and
        // no status text, since status stays null after Close.
        if (Player.m_localPlayer == null || !WishlistStore.TryGet(out data))
        {
            ConfigUI.AddText(root, BodyX, BodyY, BodyW, 60f,
                ConfigUI.L("$iff_wishlist_no_character", "Load a character to edit its wishlist."),
                17, TextAnchor.MiddleCenter);
            return;
        }

        ConfigUI.AddButton(root, BodyX, 58f, 200f,
            ConfigUI.L("$iff_wishlist_tab_mine", "My wishlist"), () => Show(View.Mine), 34f);
        ConfigUI.AddButton(root, 234f, 58f, 200f,
            ConfigUI.L("$iff_wishlist_tab_others", "Other players"), () => Show(View.Others), 34f);
        // status is created before Render so RenderStatus can fill it; it is narrowed to end at x
        // 416, leaving room for the editor's Save button at x 436.
        status = ConfigUI.AddText(root, BodyX, 588f, BodyW - 280f, 50f, "", 14, TextAnchor.UpperLeft);

        Render();
    }

    internal static void Close()
    {
        // Every static reference is cleared so IsOpen turns false and later callbacks find nothing
        // to draw into; any open item picker is closed too.
        if (panel != null) UnityEngine.Object.Destroy(panel);
        panel = null;
        bodyRoot = null;
        status = null;
        editing = null;
        ConfigUIPicker.Close();
    }

    /// <summary>
    /// Switching views abandons an edit in progress: editing is dropped without saving.
    /// </summary>
    private static void Show(View next)
    {
        view = next;
        editing = null;
        Render();
    }

    /// <summary>Rebuilds the page body without tearing down the panel chrome.</summary>
    private static void Render()
    {
        // Callbacks can still fire after Close, so rendering into a closed panel is a no-op.
        if (panel == null) return;

        // Only the body is replaced; the tabs, close button and status text are not under bodyRoot
        // and stay.
        if (bodyRoot != null) UnityEngine.Object.Destroy(bodyRoot);
        bodyRoot = ConfigUI.NewRect("IFF_WishlistBody", panel.transform, 0f, 0f, Width, Height);

        switch (view)
        {
            case View.Others: RenderOthers(); break;
            case View.Edit: RenderEditor(); break;
            default: RenderMine(); break;
        }

        // The status line is refreshed after every rebuild, which also replaces error text
        // SaveEdit put there.
        RenderStatus();
    }

    /// <summary>
    /// Each view gets one scroll area in the fixed body rectangle; contentWidth is the usable row
    /// width the callers lay rows out against.
    /// </summary>
    private static Transform NewScroll(out float contentWidth)
    {
        ConfigUI.CreateScroll(bodyRoot.transform, BodyX, BodyY, BodyW, BodyH,
            out Transform content, out contentWidth);
        return content;
    }

    // ------------------------------------------------------------------
    // My wish-list
    // ------------------------------------------------------------------

    private static void RenderMine()
    {
        WishlistData data;
        // Returns silently if the store became unavailable since Open.
        if (!WishlistStore.TryGet(out data)) return;

        // The Add button is right-aligned in the tab row and lives under bodyRoot, so it exists
        // only on this tab.
        ConfigUI.AddButton(bodyRoot.transform, BodyX + BodyW - 220f, 58f, 220f,
            ConfigUI.L("$iff_wishlist_add", "Add item..."), PickNewItem, 34f);

        Transform content = NewScroll(out float cw);

        if (data.Entries.Count == 0)
        {
            GameObject emptyRow = ConfigUI.NewLayoutRow(content, cw, 70f);
            ConfigUI.AddText(emptyRow.transform, 8f, 8f, cw - 16f, 60f,
                ConfigUI.L("$iff_wishlist_empty",
                    "Your wishlist is empty. Hold Alt + Shift and click an item, or use Add item."),
                15, TextAnchor.UpperLeft);
            return;
        }

        const float IconX = 4f, IconSize = 32f, TextX = 44f;
        const float actionsW = 300f;
        // The text gets whatever width is left after the icon column and the 300-unit action strip
        // on the right.
        float textW = cw - TextX - actionsW;

        // Rows are built from a copy of the entries; each callback changes the store and then
        // re-renders from it.
        foreach (WishlistEntry entry in data.Entries.ToList())
        {
            WishlistEntry current = entry;
            GameObject row = ConfigUI.NewLayoutRow(content, cw, 40f);

            AddIcon(row.transform, IconX, 4f, IconSize, current.Prefab);
            ConfigUI.AddText(row.transform, TextX, 0f, textW, 40f, Wishlists.Describe(current),
                15, TextAnchor.MiddleLeft);

            // Toggling Auto Need sends a changed clone through Wishlists.Update and redraws,
            // instead of assigning to the row's entry.
            ConfigUI.AddToggle(row.transform, cw - 290f, 8f, 24f, current.AutoNeed, value =>
                {
                    WishlistEntry changed = current.Clone();
                    changed.AutoNeed = value;
                    Wishlists.Update(changed);
                    Render();
                });
            ConfigUI.AddText(row.transform, cw - 260f, 0f, 120f, 40f,
                ConfigUI.L("$iff_wishlist_auto_need", "Auto Need"), 14, TextAnchor.MiddleLeft);
            // Edit hands the editor a clone, so changes touch that copy until SaveEdit writes an
            // entry with the same Id.
            ConfigUI.AddButton(row.transform, cw - 136f, 6f, 80f,
                ConfigUI.L("$iff_wishlist_edit", "Edit"), () => BeginEdit(current.Clone(), false), 28f);
            ConfigUI.AddButton(row.transform, cw - 48f, 6f, 40f, "x", () =>
            {
                // Removal goes by Id, then the list is redrawn from the store.
                Wishlists.Remove(current.Id);
                Render();
            }, 28f);
        }
    }

    /// <summary>Item search over the loaded item prefabs - no hard-coded list.</summary>
    private static void PickNewItem()
    {
        // After a pick the prefab is read back from the option text and a new, empty entry opens
        // in the editor; an empty pick does nothing.
        List<string> options = ItemOptions();
        ConfigUIPicker.ShowPicker(
            ConfigUI.L("$iff_wishlist_add", "Add item..."),
            options, "",
            option =>
            {
                string prefab = PrefabFromOption(option);
                if (string.IsNullOrEmpty(prefab)) return;
                BeginEdit(new WishlistEntry { Prefab = prefab }, true);
            });
    }

    /// <summary>
    /// The option list is rebuilt only when ObjectDB's item count differs from cachedOptionsCount;
    /// the initial -1 forces the first build.
    /// </summary>
    private static List<string> cachedOptions;
    private static int cachedOptionsCount = -1;

    /// <summary>"Display name [prefab]" for every inventory item with an icon.</summary>
    private static List<string> ItemOptions()
    {
        ObjectDB db = ObjectDB.instance;
        // Without an ObjectDB an empty list is returned and nothing is cached.
        if (db == null) return new List<string>();

        if (cachedOptions != null && cachedOptionsCount == db.m_items.Count) return cachedOptions;

        List<string> options = new List<string>();
        foreach (GameObject prefab in db.m_items)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Prefabs without an ItemDrop, without shared item data or without any icon are left
            // out of the list.
            if (drop == null || drop.m_itemData?.m_shared == null) continue;
            Sprite[] icons = drop.m_itemData.m_shared.m_icons;
            if (icons == null || icons.Length == 0) continue;
            // Localised display name plus the prefab name in brackets, such as "Bronze axe
            // [AxeBronze]"; PrefabFromOption reads the bracket back out.
            options.Add(ConfigUI.L(drop.m_itemData.m_shared.m_name) + " [" + prefab.name + "]");
        }

        // Sorted case-insensitively in the current culture, so the list order follows the player's
        // language.
        options.Sort(StringComparer.CurrentCultureIgnoreCase);

        cachedOptions = options;
        cachedOptionsCount = db.m_items.Count;
        return options;
    }

    private static string PrefabFromOption(string option)
    {
        if (string.IsNullOrEmpty(option)) return null;
        // The last bracket pair is used, so "Cape [x] [CapeX]" still gives "CapeX"; text without a
        // valid pair is taken whole as the prefab name.
        int open = option.LastIndexOf('[');
        int close = option.LastIndexOf(']');
        if (open >= 0 && close > open) return option.Substring(open + 1, close - open - 1).Trim();
        return option.Trim();
    }

    private static void AddIcon(Transform parent, float x, float y, float size, string prefab)
    {
        // An unknown prefab name or a missing ObjectDB leaves the row without an icon instead of
        // failing.
        GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
        if (drop == null) return;

        GameObject go = ConfigUI.NewRect("Icon", parent, x, y, size, size);
        Image image = go.AddComponent<Image>();
        image.sprite = drop.m_itemData.GetIcon();
        image.preserveAspect = true;
        // The icon ignores raycasts so it does not take clicks meant for the row's controls.
        image.raycastTarget = false;
    }

    // ------------------------------------------------------------------
    // Other players' wish-lists
    // ------------------------------------------------------------------

    private static void RenderOthers()
    {
        Transform content = NewScroll(out float cw);

        // One message covers both cases, sharing switched off by the server or no shared lists
        // received, and tells them apart.
        if (!ClientSession.WishlistsEnabled || WishlistRoster.Count == 0)
        {
            GameObject go = ConfigUI.NewLayoutRow(content, cw, 60f);
            string message = ClientSession.WishlistsEnabled
                ? ConfigUI.L("$iff_wishlist_others_none", "No other player on this server shares a wishlist.")
                : ConfigUI.L("$iff_wishlist_others_off", "This server does not share wishlists.");
            ConfigUI.AddText(go.transform, 8f, 8f, cw - 16f, 50f, message, 15, TextAnchor.UpperLeft);
            return;
        }

        // Players are listed by name, case-insensitively, each as a yellow header with their entry
        // count followed by read-only rows.
        foreach (WishlistRoster.Shared shared in WishlistRoster.All
            .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            GameObject header = ConfigUI.NewLayoutRow(content, cw, 34f);
            ConfigUI.AddText(header.transform, 0f, 0f, cw, 34f,
                $"{shared.Name} ({shared.Data.Entries.Count})", 18, TextAnchor.MiddleLeft,
                Jotunn.Managers.GUIManager.Instance.ValheimYellow);

            foreach (WishlistEntry entry in shared.Data.Entries)
            {
                GameObject row = ConfigUI.NewLayoutRow(content, cw, 32f);
                AddIcon(row.transform, 16f, 2f, 28f, entry.Prefab);
                ConfigUI.AddText(row.transform, 52f, 0f, cw - 60f, 32f, Wishlists.Describe(entry),
                    14, TextAnchor.MiddleLeft);
            }
        }
    }

    // ------------------------------------------------------------------
    // Editor
    // ------------------------------------------------------------------

    private static void BeginEdit(WishlistEntry entry, bool isNew)
    {
        // Only state is set here; the editor itself is drawn by Render after the view switch.
        editing = entry;
        editingIsNew = isNew;

        // editValues is rebuilt from scratch, discarding anything left from an earlier edit.
        editValues = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        foreach (WishlistCriterion criterion in entry.Criteria)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);
            // Each criterion's JSON is an object of field key to value; an unparsable criterion
            // gets an empty map.
            IDictionary<string, object> parsed = Json.ParseObject(criterion.Json);
            if (parsed != null)
            {
                foreach (KeyValuePair<string, object> pair in parsed)
                {
                    // Skips the "v" format marker that CriteriaJson writes, so it never appears as
                    // a field.
                    if (pair.Key == "v") continue;

                    // Lists first: a list of strings is not a scalar.
                    if (pair.Value is IList<object> list)
                    {
                        // List items become strings; AddField later turns the list into labels
                        // when a multi field draws it.
                        values[pair.Key] = list.Select(FieldText).ToList();
                    }
                    else if (pair.Value != null)
                    {
                        // Other values become text, and JSON nulls are dropped, which the controls
                        // show as unset.
                        values[pair.Key] = FieldText(pair.Value);
                    }
                }
            }

            // A provider with two criteria keeps only the last one's values.
            editValues[criterion.Provider] = values;
        }

        view = View.Edit;
        Render();
    }

    private static string FieldText(object value)
    {
        // false becomes the empty string, which Set and CriteriaJson treat as unset; numbers use
        // the invariant culture, so 1.5 stays "1.5".
        if (value is bool b) return b ? "true" : "";
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>The provider's schema, parsed.</summary>
    private static List<Field> ParseSchema(string schemaJson, out string title)
    {
        // Bad JSON or a missing or non-list "fields" entry yields an empty list, which
        // RenderEditor treats as a provider with nothing to show.
        title = "";
        List<Field> fields = new List<Field>();

        IDictionary<string, object> root = Json.ParseObject(schemaJson);
        if (root == null) return fields;

        title = Json.GetString(root, "title", "");

        if (!root.TryGetValue("fields", out object rawFields)
            || !(rawFields is IList<object> list))
        {
            return fields;
        }

        foreach (object raw in list)
        {
            IDictionary<string, object> def = raw as IDictionary<string, object>;
            if (def == null) continue;

            // Type defaults to "text" and is lower-cased, so "Enum" and "enum" select the same
            // control.
            Field field = new Field
            {
                Key = Json.GetString(def, "key", ""),
                Label = Json.GetString(def, "label", ""),
                Type = Json.GetString(def, "type", "text").ToLowerInvariant()
            };
            if (string.IsNullOrEmpty(field.Key)) continue;

            if (def.TryGetValue("options", out object rawOptions) && rawOptions is IList<object> opts)
            {
                foreach (object o in opts)
                {
                    // A bare string is both the value and its label; a [value, label] pair
                    // carries a separate label.
                    if (o is IList<object> pair && pair.Count >= 2)
                    {
                        // Only the first two elements count and both become invariant text, so
                        // ["q3", "Quality 3", 5] gives value "q3" with label "Quality 3".
                        field.Options.Add(new KeyValuePair<string, string>(
                            Convert.ToString(pair[0], CultureInfo.InvariantCulture),
                            Convert.ToString(pair[1], CultureInfo.InvariantCulture)));
                    }
                    else if (o != null)
                    {
                        string text = Convert.ToString(o, CultureInfo.InvariantCulture);
                        field.Options.Add(new KeyValuePair<string, string>(text, text));
                    }
                }
            }

            fields.Add(field);
        }

        return fields;
    }

    private static void RenderEditor()
    {
        // Without an entry to edit the page falls back to My wishlist.
        if (editing == null)
        {
            Show(View.Mine);
            return;
        }

        const float IconX = 4f, IconSize = 36f, TextX = 50f;
        Transform content = NewScroll(out float cw);
        float width = cw;
        const float labelW = 230f, valueGap = 20f;
        // Controls take the row width minus the 230-unit label column and a 20-unit gap; AddField
        // narrows some of them further.
        float ctrlW = width - labelW - valueGap;

        // ---- item ------------------------------------------------------
        GameObject header = ConfigUI.NewLayoutRow(content, width, 44f);
        AddIcon(header.transform, IconX, 4f, IconSize, editing.Prefab);
        ConfigUI.AddText(header.transform, TextX, 0f, width - TextX, 44f,
            Wishlists.DisplayName(editing.Prefab) + "  [" + editing.Prefab + "]",
            19, TextAnchor.MiddleLeft, Jotunn.Managers.GUIManager.Instance.ValheimYellow);

        GameObject autoNeedRow = ConfigUI.NewLayoutRow(content, width, 34f);
        // The toggle writes straight into the edited entry; nothing is stored until SaveEdit.
        ConfigUI.AddToggleRow(autoNeedRow.transform, width, labelW,
            ConfigUI.L("$iff_wishlist_auto_need_long", "Vote Need automatically"),
            editing.AutoNeed, on => editing.AutoNeed = on);

        // ---- conditions, one section per provider ---------------------
        bool any = false;
        // renderedProviders is refilled on every render; SaveEdit uses it to decide which
        // providers' criteria the editor now owns.
        renderedProviders.Clear();

        foreach (WishlistProvider provider in WishlistProviders.All)
        {
            // The schema is asked for per item prefab, so one provider may show fields for one
            // item and none for another.
            List<Field> fields = ParseSchema(WishlistProviders.Schema(provider, editing.Prefab),
                out string title);
            // A provider without fields for this item gets no section and is not marked rendered,
            // so its saved criteria are kept untouched.
            if (fields.Count == 0) continue;
            any = true;
            renderedProviders.Add(provider.Id);

            // Providers with no saved criterion get an empty value map, so the field callbacks
            // always have somewhere to write.
            if (!editValues.TryGetValue(provider.Id, out Dictionary<string, object> values))
            {
                values = new Dictionary<string, object>(StringComparer.Ordinal);
                editValues[provider.Id] = values;
            }

            GameObject sectionRow = ConfigUI.NewLayoutRow(content, width, 34f);
            // The schema's title heads the section, or the provider Id when the title is empty.
            ConfigUI.AddHeaderRow(sectionRow.transform, width,
                string.IsNullOrEmpty(title) ? provider.Id : title, TextAnchor.MiddleLeft);

            foreach (Field field in fields)
            {
                AddField(content, width, labelW, ctrlW, field, values);
            }
        }

        if (!any)
        {
            GameObject empty = ConfigUI.NewLayoutRow(content, width, 50f);
            ConfigUI.AddText(empty.transform, 8f, 8f, width - 16f, 40f,
                ConfigUI.L("$iff_wishlist_no_conditions",
                    "No installed mod adds conditions for this item; any one of it matches."),
                14, TextAnchor.UpperLeft);
        }

        // Save and Cancel sit on the body root at y 586, below and outside the scroll area.
        ConfigUI.AddButton(bodyRoot.transform, BodyX + 412f, 586f, 120f,
            ConfigUI.L("$iff_wishlist_save", "Save"), SaveEdit, 36f);
        // Cancel discards the edit, since Show drops editing without saving.
        ConfigUI.AddButton(bodyRoot.transform, BodyX + 542f, 586f, 120f,
            ConfigUI.L("$iff_wishlist_cancel", "Cancel"), () => Show(View.Mine), 36f);
    }

    private static void AddField(Transform content, float cw, float labelW, float ctrlW,
        Field field, Dictionary<string, object> values)
    {
        // A field without a label shows its key instead.
        string label = string.IsNullOrEmpty(field.Label) ? field.Key : field.Label;

        // Only a string value seeds the control; a list or an absent key shows as empty.
        string current = values.TryGetValue(field.Key, out object raw) && raw is string s ? s : "";

        switch (field.Type)
        {
            case "enum":
                List<KeyValuePair<string, string>> options = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("",
                        ConfigUI.L("$iff_wishlist_any", "Any"))
                };
                options.AddRange(field.Options);

                // Option 0 is Any with an empty key; a stored value matching no option gives -1,
                // clamped to 0. With options Any and q3 and current "q3", index 1 is selected.
                int selected = Math.Max(0, options.FindIndex(o => o.Key == current));
                // Choosing Any stores the empty key, which Set turns into removing the field.
                ConfigUI.AddEnumCycleRow(ConfigUI.NewLayoutRow(content, cw, 34f).transform, cw, labelW,
                    Math.Min(ctrlW, 260f), label, options.Select(o => o.Value).ToArray(), selected,
                    i => Set(values, field.Key, options[i].Key));
                break;

            case "multi":
                // The stored value is a LabelList from an earlier render of this editor, a
                // List<string> of stored values from BeginEdit, or absent.
                values.TryGetValue(field.Key, out object existing);
                List<string> labels;
                if (existing is LabelList labelList)
                {
                    labels = labelList.Labels;
                }
                else if (existing is List<string> stored)
                {
                    // Stored values are shown as their labels, so "q3" becomes "Quality 3".
                    labels = stored.Select(field.LabelOf).ToList();
                }
                else
                {
                    labels = new List<string>();
                }

                // The LabelList replaces the raw list and holds the same labels list the
                // string-list editor changes, so CriteriaJson sees the user's edits and maps them
                // back to values.
                values[field.Key] = new LabelList(labels, field);
                // Render is passed as the editor's callback, and a suggestion source only when the
                // schema lists options.
                ConfigUI.AddStringListEditor(content, cw, label, labels,
                    Render, field.Options.Count > 0
                        ? (Func<IList<string>>)(() => field.Options.Select(o => o.Value).ToList())
                        : null);
                break;

            case "pick":
                // Shows the label of the stored value and stores the picked label's value; a label
                // with no matching option is stored as it is.
                ConfigUI.AddPickerRow(ConfigUI.NewLayoutRow(content, cw, 34f).transform, cw, labelW, ctrlW,
                    label,
                    field.LabelOf(current),
                    () => field.Options.Select(o => o.Value).ToList(),
                    picked => Set(values, field.Key, field.ValueOf(picked)),
                    null);
                break;

            case "bool":
                // A stored "true" in any case, or "1", shows as on; turning it off stores the
                // empty string, which removes the key.
                ConfigUI.AddToggleRow(ConfigUI.NewLayoutRow(content, cw, 34f).transform, cw, labelW,
                    label,
                    string.Equals(current, "true", StringComparison.OrdinalIgnoreCase) || current == "1",
                    on => Set(values, field.Key, on ? "true" : ""));
                break;

            default:
                // Any other type is free text, trimmed before storing; clearing the field removes
                // the key.
                ConfigUI.AddTextFieldRow(ConfigUI.NewLayoutRow(content, cw, 34f).transform, cw, labelW,
                    Math.Min(ctrlW, 300f),
                    label, current,
                    text => Set(values, field.Key, (text ?? "").Trim()));
                break;
        }
    }

    /// <summary>Empty value means "don't care".</summary>
    private static void Set(Dictionary<string, object> values, string key, string value)
    {
        // Removing instead of storing an empty string keeps CriteriaJson from writing empty
        // conditions.
        if (string.IsNullOrEmpty(value)) values.Remove(key);
        else values[key] = value;
    }

    private static void SaveEdit()
    {
        if (editing == null) return;

        List<WishlistCriterion> criteria = new List<WishlistCriterion>();

        foreach (KeyValuePair<string, Dictionary<string, object>> block in editValues)
        {
            // Only providers drawn in the editor are rebuilt from editValues; the rest are copied
            // from the entry below.
            if (!renderedProviders.Contains(block.Key)) continue; // nothing of it in the editor

            string json = CriteriaJson(block.Value);
            // A provider whose fields are all unset yields null and gets no criterion, so clearing
            // every field removes that provider's condition.
            if (json == null) continue;

            criteria.Add(Wishlists.MakeCriterion(block.Key, json));
        }

        // Conditions the editor has no control for - another provider's fields - survive.
        foreach (WishlistCriterion existing in editing.Criteria)
        {
            // Existing criteria of rendered providers are left out here because the loop above
            // already rebuilt them.
            if (!renderedProviders.Contains(existing.Provider)) criteria.Add(existing);
        }

        // Rebuilt criteria come first, so when the total exceeds MaxCriteria the preserved ones at
        // the end are cut first.
        if (criteria.Count > WishlistData.MaxCriteria)
        {
            criteria = criteria.Take(WishlistData.MaxCriteria).ToList();
        }

        WishResult result;
        if (editingIsNew)
        {
            result = Wishlists.Add(editing.Prefab, criteria, editing.AutoNeed);
        }
        else
        {
            // An existing entry is saved as a new object with the same Id, prefab and Auto Need,
            // carrying the new criteria.
            WishlistEntry updated = new WishlistEntry
            {
                Id = editing.Id,
                Prefab = editing.Prefab,
                AutoNeed = editing.AutoNeed,
            };
            updated.Criteria.AddRange(criteria);
            result = Wishlists.Update(updated);
        }

        // These results keep the editor open with the result name in red in the status line, so
        // the edit is not lost; any other result returns to the list.
        if (result == WishResult.ReadOnly || result == WishResult.Full
            || result == WishResult.InvalidItem)
        {
            if (status != null) status.text = "<color=#F87171>" + result + "</color>";
            return;
        }

        Show(View.Mine);
    }

    /// <summary>
    /// Serializes one provider block back into JSON, or null when the editor added
    /// nothing for it.
    /// </summary>
    private static string CriteriaJson(Dictionary<string, object> values)
    {
        // Every block starts with "v": 1, which BeginEdit skips when reading it back.
        JsonBuilder b = new JsonBuilder().BeginObject().Num("v", 1);
        int entries = 0;

        // Keys are written in ordinal order, so the same values always give the same JSON text.
        foreach (KeyValuePair<string, object> pair in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            switch (pair.Value)
            {
                // Empty strings, such as a false bool read back by FieldText, are skipped.
                case string s when s.Length > 0:
                    b.Str(pair.Key, s);
                    entries++;
                    break;

                case LabelList labels:
                {
                    // Blank labels are dropped, the rest trimmed, mapped to values and
                    // deduplicated: labels " Quality 3", "" and "Quality 3" become the single
                    // value "q3".
                    List<string> stored = labels.Labels
                        .Where(l => !string.IsNullOrWhiteSpace(l))
                        .Select(l => labels.Field.ValueOf(l.Trim())).Distinct().ToList();
                    if (stored.Count > 0)
                    {
                        b.BeginArray(pair.Key);
                        foreach (string text in stored) b.Str(null, text);
                        b.EndArray();
                        entries++;
                    }
                    break;
                }

                // A raw list is left only under a key that no drawn multi field replaced, and is
                // written back unchanged.
                case List<string> list when list.Count > 0:
                    b.BeginArray(pair.Key);
                    foreach (string text in list) b.Str(null, text);
                    b.EndArray();
                    entries++;
                    break;
            }
        }

        // When entries is 0 only the "v" marker was written, so null is returned and SaveEdit adds
        // no criterion.
        return entries == 0 ? null : b.EndObject().ToString();
    }

    private static void RenderStatus()
    {
        if (status == null) return;

        // A read-only store shows its problem in red instead of the count and sharing state.
        if (WishlistStore.ReadOnly)
        {
            status.text = "<color=#F87171>" + WishlistStore.Problem + "</color>";
            return;
        }

        // The count falls back to 0 when the store cannot be read.
        int count = WishlistStore.TryGet(out WishlistData data) ? data.Entries.Count : 0;

        string sharing;
        // The server setting takes precedence: with sharing off there, the player's ShareWishlist
        // option is not consulted.
        if (!ClientSession.WishlistsEnabled)
        {
            sharing = ConfigUI.L("$iff_wishlist_sharing_unavailable",
                "not shared (the server does not share wishlists)");
        }
        else if (LootConfig.ShareWishlist.Value)
        {
            sharing = ConfigUI.L("$iff_wishlist_sharing_on", "shared with everyone on this server");
        }
        else
        {
            sharing = ConfigUI.L("$iff_wishlist_sharing_off", "not shared (ShareWishlist is off)");
        }

        // Shows the number of own entries against MaxEntries, followed by the sharing state.
        status.text = $"{count} / {WishlistData.MaxEntries} · {sharing}";
    }

    /// <summary>A multi list's labels plus the field needed to translate them to stored values.</summary>
    private sealed class LabelList
    {
        /// <summary>
        /// Labels is the list instance handed to the string-list editor, so its edits show up here.
        /// </summary>
        internal readonly List<string> Labels;
        internal readonly Field Field;

        internal LabelList(List<string> labels, Field field)
        {
            Labels = labels;
            Field = field;
        }
    }
}
