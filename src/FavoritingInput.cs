/*
 * Turns inventory clicks made with configured modifier keys into favorite and trash toggles, and
 * passes other clicks to item-click handlers registered from outside. FavoritingInput checks the
 * configured keyboard shortcuts through ZInput to decide whether a favoriting or trash gesture is
 * active. It then checks that the click targets the local player's inventory, or a container when
 * AllowMarkingInContainers is on. Finally it calls Marks to toggle the flag and shows a centred
 * message when Marks refuses. ItemClickHandlers tries its callbacks in registration order. The
 * first callback that returns true claims the click, and one that throws is logged and skipped.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace ItemFavoriteFramework
{
    internal static class FavoritingInput
    {
        /// <summary>
        /// True only when the main key and every listed modifier are down. Other keys held at the
        /// same time do not prevent a match. A shortcut whose main key is None never counts as
        /// held.
        /// </summary>
        internal static bool IsHeld(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None || !ZInput.GetKey(shortcut.MainKey, false)) return false;
            foreach (KeyCode modifier in shortcut.Modifiers)
                if (!ZInput.GetKey(modifier, false)) return false;
            return true;
        }

        /// <summary>Whether either favoriting modifier is held.</summary>
        internal static bool IsFavoritingModeActive()
        {
            return IsHeld(ValConfig.FavoritingModifierKeybind1.Value) || IsHeld(ValConfig.FavoritingModifierKeybind2.Value);
        }

        /// <summary>The trash chord: the first favoriting modifier together with the trash modifier.</summary>
        internal static bool IsTrashChordHeld()
        {
            // Both shortcuts must be held. Modifier 2 plus the trash shortcut does not form the
            // chord.
            return IsHeld(ValConfig.FavoritingModifierKeybind1.Value) && IsHeld(ValConfig.TrashModifierKeybind.Value);
        }

        /// <summary>
        /// Whether a held modifier should mean "toggle the favorite" right now.
        /// Declines while an item is being dragged or the player is teleporting.
        /// </summary>
        internal static bool CanHandleClick()
        {
            // Checked first, so a plain click without a modifier never reaches the other checks.
            if (!IsFavoritingModeActive()) return false;
            InventoryGui gui = InventoryGui.instance;
            // A non-null m_dragGo means an item is being carried, and a click then belongs to the
            // drag.
            if (gui == null || gui.m_dragGo != null) return false;
            Player player = Player.m_localPlayer;
            return player != null && !player.IsTeleporting();
        }

        internal static bool IsPlayerInventory(Inventory inventory)
        {
            // Reference comparison with the local player's inventory. The result is false when no
            // local player exists.
            return inventory != null && Player.m_localPlayer != null && inventory == Player.m_localPlayer.GetInventory();
        }

        // ------------------------------------------------------------------

        internal static bool HandleItemClick(InventoryGrid grid, Vector2i pos, bool trash)
        {
            // Returns false, leaving the click to the inventory, only when the grid has no
            // inventory or marking in containers is disabled. Every other case consumes the click.
            Inventory inventory = grid.GetInventory();
            if (inventory == null) return false;
            if (!IsPlayerInventory(inventory) && !ValConfig.AllowMarkingInContainers.Value) return false;

            ItemDrop.ItemData item = inventory.GetItemAt(pos.x, pos.y);
            if (item == null) return true; // empty click with the modifier held: nothing to mark

            // The trash flag takes "trash" as true. A MarkResult that is not one of the refusal
            // kinds in Report shows nothing.
            Report(trash ? Marks.ToggleItemTrashFlagged(item, inventory) : Marks.ToggleItemFavorited(item, inventory));
            return true;
        }

        internal static bool HandleSlotClick(InventoryGrid grid, Vector2i pos)
        {
            // Slot marks exist only for the player's own grid. A click on another grid is still
            // consumed (returns true) without marking anything.
            if (!IsPlayerInventory(grid.GetInventory())) return true;
            Report(Marks.ToggleSlotFavorited(pos));
            return true;
        }

        private static void Report(MarkResult result)
        {
            // Any result not listed here, such as a successful toggle, stays silent.
            switch (result)
            {
                case MarkResult.RefusedIsTrash: Message("$iff_msg_cant_favorite_trash"); break;
                case MarkResult.RefusedIsFavorite: Message("$iff_msg_cant_trash_favorite"); break;
                case MarkResult.ReadOnly: Message("$iff_msg_read_only"); break;
            }
        }

        private static void Message(string token)
        {
            // The $iff_ token is passed as is. Nothing is shown when there is no local player.
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, token);
        }
    }

    // ==================================================================
    internal static class ItemClickHandlers
    {
        // The button values handlers receive.
        internal const int Left = 0;
        internal const int Right = 1;

        /// <summary>
        /// Compared by delegate equality, so the same method bound to the same target is one entry.
        /// </summary>
        private static readonly List<Func<Inventory, ItemDrop.ItemData, int, bool>> handlers = new List<Func<Inventory, ItemDrop.ItemData, int, bool>>();

        internal static void Add(Func<Inventory, ItemDrop.ItemData, int, bool> handler)
        {
            // Null is ignored, and an equal delegate is stored only once, so a single Remove call
            // fully unregisters it.
            if (handler != null && !handlers.Contains(handler)) handlers.Add(handler);
        }

        internal static void Remove(Func<Inventory, ItemDrop.ItemData, int, bool> handler)
        {
            handlers.Remove(handler);
        }

        /// <returns>true when an inventory should treat the click as handled.</returns>
        internal static bool Handle(InventoryGrid grid, Vector2i pos, int button)
        {
            // With no handlers the click is left to the inventory at once, without any lookup.
            if (handlers.Count == 0) return false;
            // While an item is being dragged, handlers are not consulted and the inventory keeps
            // the click.
            if (InventoryGui.instance != null && InventoryGui.instance.m_dragGo != null) return false;

            Inventory inventory = grid.GetInventory();
            if (inventory == null) return false;
            // This can be null for an empty slot, and handlers are still called with that null
            // item.
            ItemDrop.ItemData item = inventory.GetItemAt(pos.x, pos.y);

            // Iterates over a copy, so a handler that adds or removes handlers during the call
            // does not break the loop.
            foreach (Func<Inventory, ItemDrop.ItemData, int, bool> handler in handlers.ToArray())
            {
                try
                {
                    if (handler(inventory, item, button)) return true;
                }
                catch (Exception e)
                {
                    // The handler's declaring type and method name are logged so the failing one
                    // can be identified, and the next handler still runs.
                    Logger.LogError(string.Format("An item click handler ({0}.{1}) threw: {2}",
                        handler.Method.DeclaringType?.FullName, handler.Method.Name, e));
                }
            }
            // No handler claimed the click.
            return false;
        }
    }
}
