using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ItemFavoriteFramework;

/// <summary>
/// A heart in the top-right corner of a slot holding a wished-for item.  The overlay is built
/// once per slot and only switched on, off or recoloured afterwards.
/// </summary>
internal class WishMarker : MonoBehaviour
{
    private Image heart;
    private Color lastColor;
    private bool shown;

    internal static WishMarker For(InventoryElement element)
    {
        WishMarker marker = element.GetComponent<WishMarker>();
        if (marker == null)
        {
            marker = element.gameObject.AddComponent<WishMarker>();
            marker.Build(element);
        }

        return marker;
    }

    private void Build(InventoryElement element)
    {
        GameObject icon = new("IFF_WishIcon", typeof(RectTransform), typeof(Image));
        RectTransform rt = (RectTransform)icon.transform;
        rt.SetParent(element.transform, false);
        rt.anchorMin = new Vector2(1f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(1f, 1f);
        rt.anchoredPosition = new Vector2(-2f, -2f);
        rt.sizeDelta = new Vector2(16f, 16f);
        icon.transform.SetAsLastSibling();

        heart = icon.GetComponent<Image>();
        heart.sprite = SpriteFactory.Heart;
        heart.preserveAspect = true;
        heart.raycastTarget = false;
        heart.enabled = false;
    }

    internal void Show(Color? color)
    {
        if (heart == null) return;

        if (color == null)
        {
            if (shown)
            {
                heart.enabled = false;
                shown = false;
            }
            
            return;
        }

        if (!shown)
        {
            heart.enabled = true;
            shown = true;
        }

        if (color.Value != lastColor)
        {
            heart.color = color.Value;
            lastColor = color.Value;
        }
    }
}

internal static class WishlistPatches
{
    private static bool reportedFailure;

    /// <summary>
    /// Redraws the hearts every time the grid refreshes.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    internal static class GridHearts
    {
        private static void Postfix(InventoryGrid __instance)
        {
            try
            {
                Draw(__instance);
            }
            catch (Exception e)
            {
                if (reportedFailure) return;
                reportedFailure = true;
                Logger.LogError("Drawing wishlist hearts failed; further errors are suppressed: " + e);
            }
        }
    }

    /// <summary>
    /// The heart colour wanted for each grid element, or null for none.
    /// </summary>
    private static readonly List<Color?> wanted = new();

    /// <summary>
    /// Walks the inventory's items and pairs each with the grid element at its position.
    /// </summary>
    private static void Draw(InventoryGrid grid)
    {
        Inventory inventory = grid.m_inventory;
        List<InventoryElement> elements = grid.m_elements;
        if (inventory is null || elements is null) return;

        wanted.Clear();
        for (int i = 0; i < elements.Count; i++) wanted.Add(null);

        int width = inventory.GetWidth();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            int index = item.m_gridPos.y * width + item.m_gridPos.x;
            if (item.m_gridPos.x < 0 || item.m_gridPos.y < 0 || index >= wanted.Count) continue;

            // Mine first - my own colour wins over somebody else's wish for the same item.
            if (Wishlists.IsWishlisted(item)) wanted[index] = LootConfig.WishlistColor.Value;
            else if (LootConfig.DisplayWantedBy.Value && Wishlists.WantedBy(item).Count > 0)
                wanted[index] = LootConfig.WantedByOthersColor.Value;
        }

        for (int i = 0; i < elements.Count; i++)
        {
            WishMarker marker = wanted[i] != null ? WishMarker.For(elements[i]) : elements[i].GetComponent<WishMarker>();
            if (marker != null) marker.Show(wanted[i]);
        }
    }

    /// <summary>
    /// The tooltip lines, or empty.  Shared by the tooltip and the hover text of a drop so both
    /// show the same text.
    /// </summary>
    internal static string Lines(ItemDrop.ItemData item, bool includeLocal)
    {
        StringBuilder sb = new();

        if (includeLocal && Wishlists.IsWishlisted(item)) Line(sb, LootConfig.WishlistColor.Value, RollClient.Localize("$iff_tooltip_wishlisted"));

        if (LootConfig.DisplayWantedBy.Value)
        {
            List<string> names = Wishlists.WantedByNames(item);
            if (names.Count > 0)
            {
                Line(sb, LootConfig.WantedByOthersColor.Value,
                    RollClient.Localize("$iff_tooltip_wanted_by", string.Join(", ", names)));
            }
        }

        return sb.ToString();
    }

    private static void Line(StringBuilder sb, Color color, string text)
    {
        if (sb.Length > 0) sb.Append('\n');
        sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(Color.Lerp(color, Color.white, 0.2f))).Append('>')
            .Append(text).Append("</color>");
    }

    /// <summary>
    /// Toggles the clicked item on the wishlist while a favouriting modifier and the wishlist
    /// modifier are both held.  Returns true when the click was taken.
    /// </summary>
    internal static bool HandleClick(Inventory inventory, ItemDrop.ItemData item, int button)
    {
        if (button != 0) return false;
        if (!FavoritingInput.IsHeld(ValConfig.FavoritingModifierKeybind1.Value)
            && !FavoritingInput.IsHeld(ValConfig.FavoritingModifierKeybind2.Value)) return false;
        if (!FavoritingInput.IsHeld(LootConfig.WishlistModifierKeybind.Value)) return false;

        Player player = Player.m_localPlayer;
        if (player == null || player.IsTeleporting()) return false;
        if (item is null) return true;

        switch (Wishlists.Toggle(item))
        {
            case WishResult.Added:
                player.Message(MessageHud.MessageType.TopLeft,
                    RollClient.Localize("$iff_msg_wish_added", ItemNames.Of(item)), 0, item.GetIcon());
                break;
            case WishResult.Removed:
                player.Message(MessageHud.MessageType.TopLeft,
                    RollClient.Localize("$iff_msg_wish_removed", ItemNames.Of(item)), 0, item.GetIcon());
                break;
            case WishResult.ReadOnly:
                player.Message(MessageHud.MessageType.Center, "$iff_msg_wish_read_only", 0, null);
                break;
            case WishResult.Full:
                player.Message(MessageHud.MessageType.Center, "$iff_msg_wish_full", 0, null);
                break;
        }

        return true;
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    [HarmonyAfter("randyknapp.mods.epicloot")]
    internal static class Tooltip
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            if (appending) return;

            string text = Lines(item, LootConfig.DisplayWishlistTooltip.Value);
            if (text.Length == 0) return;
            builder.Clear();
            builder.Append(__result).Append('\n').Append(text);
            __result = builder.ToString();
        }

        private static readonly StringBuilder builder = new();
    }

    /// <summary>
    /// The hover text of an item on the ground carries the roll lock's line and the wishlist
    /// lines.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
    [HarmonyAfter("randyknapp.mods.epicloot")]
    internal static class HoverText
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ItemDrop __instance, ref string __result)
        {
            if (__instance == null || Player.m_localPlayer == null) return;

            try
            {
                // The lock's and the wishlist's lines, in that order.
                string lines = LockLine(__instance);
                string wish = Lines(__instance.m_itemData, includeLocal: true);
                if (wish.Length > 0) lines = lines.Length > 0 ? lines + "\n" + wish : wish;

                if (lines.Length > 0) __result += "\n" + lines;
            }
            catch (Exception e)
            {
                Logger.LogDebug("Hover text for a drop failed: " + e.Message);
            }
        }

        /// <summary>
        /// Whether the drop is being rolled for, or who the roll gave it to and for how long.
        /// </summary>
        private static string LockLine(ItemDrop drop)
        {
            LockState state = RollLocks.Resolve(drop, RollLocks.LocalPid);
            if (state == LockState.Free) return "";

            if (state == LockState.Rolling) return "<color=#FFC34D>" + RollClient.Localize("$iff_hover_rolling") + "</color>";

            ZDOID id = drop.m_nview.GetZDO().m_uid;
            string time = PickupGatePatches.Clock(RollLocks.SecondsLeft(id));
            if (state == LockState.ReservedForMe) return "<color=#7CFC7C>" + RollClient.Localize("$iff_hover_reserved_you", time) + "</color>";

            string winner = RollLocks.TryGetEntry(id, out RollLocks.Entry entry) ? entry.WinnerName : "";
            return "<color=#FF8C69>" + RollClient.Localize("$iff_hover_reserved", winner, time) + "</color>";
        }
    }

    /// <summary>
    /// Opening a container checks it for wanted items.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class ContainerOpen
    {
        private static void Postfix(Container container)
        {
            if (container == null) return;

            try
            {
                WishlistNotifier.OnContainerOpened(container);
            }
            catch (Exception e)
            {
                Logger.LogDebug("Wishlist check of an opened container failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Loading the local player drops the cached wishlist.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    internal static class PlayerLoad
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) WishlistStore.Invalidate();
        }
    }

    /// <summary>
    /// The store is keyed by character, so the wishlist is re-read once the player spawns.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.SpawnPlayer))]
    internal static class GameSpawnPlayer
    {
        [HarmonyAfter("org.bepinex.plugins.servercharacters")]
        private static void Postfix()
        {
            WishlistStore.Invalidate();

            // Redraw now the new character's list is in.
            if (WishlistStore.TryGet(out _)) WishlistStore.NotifyChanged();
        }
    }
}
