/*
 * Shows the client's open loot rolls as a draggable wood panel on Jotunn's front GUI canvas, one
 * row per roll with vote buttons, tags, a vote count and a shrinking timer. Update is the
 * per-frame entry point: it removes the panel when the window is switched off, no roll is open,
 * the HUD is hidden or the GUI is not ready, and rebuilds it whenever RollClient.Revision differs
 * from the revision it was built from. Otherwise Update only resizes the timer bars and rewrites
 * the clocks. Build records each row's bar and clock paired with its roll in two lists that Update
 * walks, and Destroy clears them. Destroy also saves the panel's position so the next build
 * reopens it where it was left.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ItemFavoriteFramework
{
    /// <summary>
    /// The stack of open rolls in the top-right corner, one row per roll. Each row shows the item, its tags,
    /// your own vote, how many have voted and the time left.
    /// </summary>
    internal static class RollWindow
    {
        /// <summary>
        /// Panel width in pixels; rows, bars and the overflow line use Width - 32, leaving a
        /// 16-pixel margin on each side.
        /// </summary>
        private const float Width = 460f;
        private const float HeaderHeight = 48f;
        /// <summary>
        /// Vertical stride per row; each row's background is 6 pixels shorter, so rows have a gap
        /// between them.
        /// </summary>
        private const float RowHeight = 92f;

        /// <summary>Rows shown at once; the rest are summed up in one line below them.</summary>
        private const int MaxRows = 6;

        private static GameObject _panel;
        private static CanvasGroup _group;
        /// <summary>
        /// Revision the current panel was built from; after Destroy sets it to -1, the null panel
        /// already forces a rebuild.
        /// </summary>
        private static int _builtRevision = -1;
        /// <summary>
        /// Each shown row's timer bar, keyed by its roll; BuildRow fills this list and Update
        /// resizes the bars.
        /// </summary>
        private static readonly List<KeyValuePair<ClientRoll, RectTransform>> _timers = new List<KeyValuePair<ClientRoll, RectTransform>>();
        /// <summary>
        /// Each shown row's countdown text, keyed by its roll; the text stays empty until the next
        /// Update writes it.
        /// </summary>
        private static readonly List<KeyValuePair<ClientRoll, Text>> _clocks = new List<KeyValuePair<ClientRoll, Text>>();

        /// <summary>Where the window was last left, once dragged away from the top-right corner.</summary>
        private static Vector2? _position;

        /// <summary>Width of the timer bars (pixels), kept so they can be shrunk each frame.</summary>
        private static float _barWidth;

        /// <summary>
        /// Panels are parented to the front canvas, so both the manager and that canvas must exist
        /// before Build can run.
        /// </summary>
        internal static bool IsUsable => GUIManager.Instance != null && GUIManager.CustomGUIFront != null;

        internal static void Update()
        {
            // Any of these conditions tears the panel down; Destroy does nothing costly when no
            // panel exists, so repeating it every frame is cheap.
            if (!LootConfig.ShowRollWindow.Value || RollClient.Open.Count == 0 || Hud.IsUserHidden() || !IsUsable)
            {
                Destroy();
                return;
            }

            if (_panel == null || _builtRevision != RollClient.Revision) Build();
            if (_panel == null) return;

            // The panel blocks raycasts and accepts input only while the cursor is visible, so it
            // takes clicks only when the player can aim at it.
            bool cursorOnGui = ZCursor.IsVisible;
            _group.blocksRaycasts = cursorOnGui;
            _group.interactable = cursorOnGui;

            foreach (KeyValuePair<ClientRoll, RectTransform> timer in _timers)
            {
                // Duration is floored at 1 second so the division cannot blow up. For example, a
                // 30 s roll with 12 s left on a 428-pixel bar (460 - 32) gets 428 * 0.4 = 171.2
                // pixels, and Clamp01 keeps the width between 0 and the full bar.
                float duration = Mathf.Max(1f, timer.Key.EndsAt - timer.Key.StartedAt);
                Vector2 size = timer.Value.sizeDelta;
                size.x = _barWidth * Mathf.Clamp01(timer.Key.SecondsLeft / duration);
                timer.Value.sizeDelta = size;
            }

            // Rounding up means 0.2 s left still shows "1s" rather than "0s".
            foreach (KeyValuePair<ClientRoll, Text> clock in _clocks)
                clock.Value.text = Mathf.CeilToInt(clock.Key.SecondsLeft) + "s";
        }

        private static void Destroy()
        {
            if (_panel != null)
            {
                // The position is read before the object is destroyed so a dragged panel reappears
                // at the same place after a rebuild.
                _position = ((RectTransform)_panel.transform).anchoredPosition;
                UnityEngine.Object.Destroy(_panel);
            }
            _panel = null;
            _group = null;
            _timers.Clear();
            _clocks.Clear();
            _builtRevision = -1;
        }

        /// <summary>
        /// Rebuilt only when the set of open rolls changes; per frame only the timer bars and clocks are updated.
        /// </summary>
        private static void Build()
        {
            // Every build starts from an empty panel and empty timer and clock lists, so stale
            // rows never survive a revision change.
            Destroy();
            List<ClientRoll> rolls = RollClient.Open.ToList();
            int rows = Mathf.Min(MaxRows, rolls.Count);
            bool overflow = rolls.Count > MaxRows;
            // Height example: with 8 open rolls, rows is 6 and overflow is true, giving 48 + 6 *
            // 92 + 28 + 16 = 644 pixels.
            float height = HeaderHeight + rows * RowHeight + (overflow ? 28f : 0f) + 16f;

            // The panel is anchored to the right middle of the screen; by default it sits half its
            // width plus 24 pixels left of the right edge and 60 pixels above centre.
            _panel = GUIManager.Instance.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform,
                new Vector2(1f, 0.5f),
                new Vector2(1f, 0.5f),
                _position ?? new Vector2(-(Width / 2f) - 24f, 60f),
                Width, height,
                draggable: true);
            _panel.name = "IFF_RollWindow";
            _group = _panel.AddComponent<CanvasGroup>();
            _builtRevision = RollClient.Revision;

            Transform root = _panel.transform;

            // Title bar: the dice and the title, with one global pair of one-click votes when several rolls wait.
            Image dice = ConfigUI.NewRect("Dice", root, 14f, 10f, 30f, 30f).AddComponent<Image>();
            dice.sprite = SpriteFactory.Dice;
            dice.color = new Color(1f, 0.85f, 0.45f);
            dice.raycastTarget = false;

            ConfigUI.AddText(root, 52f, 8f, 180f, 34f, ConfigUI.L("$iff_roll_window_title", "Loot rolls"), fontSize: 20, color: GUIManager.Instance.ValheimYellow);

            // The global buttons appear only when more than one roll still has no vote from this
            // player.
            int unvoted = rolls.Count(r => r.MyVote == RollChoice.None);
            if (unvoted > 1)
            {
                ConfigUI.AddButton(root, 244f, 10f, 96f, ConfigUI.L("$iff_roll_greed_all", "Greed all"), () => RollClient.VoteAll(RollChoice.Greed), height: 30f);
                ConfigUI.AddButton(root, 348f, 10f, 96f, ConfigUI.L("$iff_roll_pass_all", "Pass all"), () => RollClient.VoteAll(RollChoice.Pass), height: 30f);
            }

            // The bar width must be set before the rows are built, because Update scales every bar
            // against it.
            _barWidth = Width - 32f;
            // Only the first MaxRows rolls, in RollClient.Open order, get rows; the rest are only
            // announced by the overflow line, which gives no count.
            for (int i = 0; i < rows; i++)
                BuildRow(root, rolls[i], HeaderHeight + i * RowHeight);

            if (overflow)
            {
                ConfigUI.AddText(root, 16f, HeaderHeight + rows * RowHeight, Width - 32f, 26f,
                    ConfigUI.L("$iff_roll_window_more", "+ more rolls waiting"), fontSize: 14);
            }
        }

        private static void BuildRow(Transform root, ClientRoll roll, float y)
        {
            GameObject row = ConfigUI.NewRect("Roll", root, 16f, y, Width - 32f, RowHeight - 6f);
            Image background = row.AddComponent<Image>();
            // Wishlisted rolls get a reddish tint; all other rows get a plain translucent black.
            background.color = roll.Wishlisted ? new Color(0.45f, 0.12f, 0.2f, 0.35f) : new Color(0f, 0f, 0f, 0.3f);
            background.raycastTarget = false;

            Transform content = row.transform;
            float width = Width - 32f;

            GameObject iconGo = ConfigUI.NewRect("Icon", content, 6f, 6f, 52f, 52f);
            Image icon = iconGo.AddComponent<Image>();
            icon.sprite = roll.Item?.GetIcon();
            icon.preserveAspect = true;
            // Without a sprite the icon is disabled, so the row never shows a blank image.
            icon.enabled = icon.sprite != null;
            AddTooltip(iconGo, roll);

            ConfigUI.AddText(content, 66f, 2f, width - 66f - 50f, 24f,
                roll.Name,
                fontSize: 16);

            Text clock = ConfigUI.AddText(content, width - 50f, 2f, 46f, 24f, "", fontSize: 15, alignment: TextAnchor.MiddleRight, color: GUIManager.Instance.ValheimYellow);
            _clocks.Add(new KeyValuePair<ClientRoll, Text>(roll, clock));

            List<string> tags = new List<string>();
            // Tags are collected and joined with a middle dot, so the line holds only the parts
            // that apply and is empty when none do.
            if (roll.Label.Length > 0) tags.Add(roll.Label);
            if (roll.Wishlisted)
            {
                tags.Add("<color=#" + ColorUtility.ToHtmlStringRGB(LootConfig.WishlistColor.Value) + ">" + RollClient.Localize("$iff_roll_on_wishlist") + "</color>");
            }
            if (LootConfig.DisplayWantedBy.Value && roll.WantedBy.Count > 0)
                tags.Add(RollClient.Localize("$iff_tooltip_wanted_by", string.Join(", ", roll.WantedBy)));

            ConfigUI.AddText(content, 66f, 24f, width - 70f, 20f, string.Join("  ·  ", tags), fontSize: 13);

            // The three vote buttons are shown until this player has voted; only Need can be
            // highlighted, when the roll preselects it.
            if (roll.MyVote == RollChoice.None)
            {
                AddVoteButton(content, 66f, roll, RollChoice.Need, "$iff_roll_choice_need", roll.Preselected == RollChoice.Need);
                AddVoteButton(content, 162f, roll, RollChoice.Greed, "$iff_roll_choice_greed", false);
                AddVoteButton(content, 258f, roll, RollChoice.Pass, "$iff_roll_choice_pass", false);
            }
            else
            {
                // HeaderHeight is reused here as the in-row offset (48 pixels) of the second line
                // of the row.
                ConfigUI.AddText(content, 66f, HeaderHeight, 280f, 26f,
                    RollClient.Localize("$iff_roll_you_chose", RollClient.Localize("$iff_roll_choice_" + RollIds.ChoiceName(roll.MyVote))),
                    fontSize: 15, color: GUIManager.Instance.ValheimOrange);
            }

            ConfigUI.AddText(content, width - 110f, HeaderHeight, 104f, 26f,
                $"{roll.Voted}/{roll.Of}", fontSize: 14, alignment: TextAnchor.MiddleRight);

            // The timer bar sits at the row's bottom edge.
            GameObject timer = ConfigUI.NewRect("Timer", content, 0f, RowHeight - 10f, width, 4f);
            Image bar = timer.AddComponent<Image>();
            bar.color = new Color(1f, 0.76f, 0.3f, 0.9f);
            bar.raycastTarget = false;
            _timers.Add(new KeyValuePair<ClientRoll, RectTransform>(roll, (RectTransform)timer.transform));
        }

        private static void AddVoteButton(Transform parent, float x, ClientRoll roll, RollChoice choice, string token, bool preselected)
        {
            // The callback captures this roll and choice, so each button always votes on the row
            // it was built for.
            GameObject button = ConfigUI.AddButton(parent, x, HeaderHeight, 90f, RollClient.Localize(token), () => RollClient.Vote(roll, choice), height: 28f);
            if (preselected)
            {
                Image image = button.GetComponent<Image>();
                if (image != null) image.color = new Color(1f, 0.85f, 0.4f);
            }
        }

        /// <summary>
        /// The rolled item's own Valheim tooltip, using the tooltip prefab of the player inventory grid's
        /// element prefab. Nothing is added when that prefab is not available.
        /// </summary>
        private static void AddTooltip(GameObject target, ClientRoll roll)
        {
            // A roll without an item gets no tooltip; the icon is also blank in that case.
            if (roll.Item == null) return;

            GameObject prefab = InventoryGui.instance != null && InventoryGui.instance.m_playerGrid != null
                ? InventoryGui.instance.m_playerGrid.m_elementPrefab
                : null;

            UITooltip source = prefab != null ? prefab.GetComponent<UITooltip>() : null;
            // The tooltip is skipped when the inventory grid or its tooltip prefab cannot be
            // found.
            if (source == null || source.m_tooltipPrefab == null) return;

            Image image = target.GetComponent<Image>();
            // Hover events reach the tooltip component only if the icon image is a raycast target.
            if (image != null) image.raycastTarget = true;

            UITooltip tooltip = target.AddComponent<UITooltip>();
            tooltip.m_tooltipPrefab = source.m_tooltipPrefab;
            tooltip.Set(roll.Item.m_shared.m_name, roll.Item.GetTooltip(-1));
        }
    }
}
