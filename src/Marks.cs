using System;
using System.Collections.Generic;

namespace ItemFavoriteFramework
{
    /// <summary>
    /// The Favorite, Slot Favorite and Trash marks for the active character, looked up by the two keys that identify an item: the item name (marks
    /// every one) or a stamp on a single item, and the slot (marks the one in it).
    ///
    /// This is the whole surface: a handful of reads and toggles, clear-all helpers and an item scan.
    /// </summary>
    internal static class Marks
    {
        /// <summary>Bit values returned by GetMarks.</summary>
        internal const int FlagItemFavorite = 1;
        internal const int FlagSlotFavorite = 2;
        internal const int FlagTrash = 4;

        /// <summary>True for an item that could carry a mark: there is an item, its shared data and its custom data dictionary.</summary>
        internal static bool IsValid(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_customData != null;
        }

        /// <summary>True when the item does not stack. Such items are marked one by one with a stamp; stacking items are marked by their name.</summary>
        internal static bool IsPerInstance(ItemDrop.ItemData item)
        {
            return item.m_shared.m_maxStackSize <= 1;
        }

        /// <summary>This item's instance stamp, or None if it carries none - or if the character has no loaded mark data, since
        /// without data there are no stamp values to answer with.</summary>
        internal static ItemMark GetInstanceMark(ItemDrop.ItemData item)
        {
            if (!IsValid(item) || !MarkStore.TryGet(out var data)) return ItemMark.None;
            return InstanceMarkUnchecked(item);
        }

        /// <summary>GetInstanceMark without the guards, for callers that have already validated the item and loaded the data.</summary>
        static ItemMark InstanceMarkUnchecked(ItemDrop.ItemData item)
        {
            if (!item.m_customData.TryGetValue(MarkStore.ItemKey, out var stamp)) return ItemMark.None;
            return stamp == MarkStore.FavoriteValue ? ItemMark.Favorite : stamp == MarkStore.TrashValue ? ItemMark.Trash : ItemMark.None;
        }

        /// <summary>The mark that applies to this item: its own stamped mark or its name-based mark, Favorite before Trash. None when there is
        /// no loaded mark data.</summary>
        internal static ItemMark GetItemMark(ItemDrop.ItemData item)
        {
            if (!IsValid(item) || !MarkStore.TryGet(out var data)) return ItemMark.None;
            var stamp = InstanceMarkUnchecked(item);
            var name = item.m_shared.m_name;
            if (stamp == ItemMark.Favorite || data.FavoriteTypes.Contains(name)) return ItemMark.Favorite;
            if (stamp == ItemMark.Trash || data.TrashTypes.Contains(name)) return ItemMark.Trash;
            return ItemMark.None;
        }

        /// <summary>True when this item is favourited, by whichever method marks it.</summary>
        internal static bool IsItemFavorited(ItemDrop.ItemData item) => GetItemMark(item) == ItemMark.Favorite;

        /// <summary>True when this item is trash flagged.</summary>
        internal static bool IsItemTrashFlagged(ItemDrop.ItemData item) => GetItemMark(item) == ItemMark.Trash;

        /// <summary>Whether a slot position is favorited: a lookup in this character's mark set. An invalid slot (-1,-1) finds nothing.</summary>
        internal static bool IsSlotFavorited(Vector2i pos)
        {
            return MarkStore.TryGet(out var data) && data.Slots.Contains(pos);
        }

        /// <summary>True if the item currently sits in a favourited slot of the player's inventory.</summary>
        internal static bool IsItemInFavoritedSlot(ItemDrop.ItemData item)
        {
            if (item == null || !MarkStore.TryGet(out var data) || data.Slots.Count == 0) return false;
            if (!data.Slots.Contains(item.m_gridPos)) return false;
            // The recorded position must belong to an item in the player's own inventory.
            var inventory = Player.m_localPlayer.GetInventory();
            return inventory != null && inventory.ContainsItem(item);
        }

        /// <summary>True when an item counts as protected along either method - a favourited item, or an item in a favourited slot.</summary>
        internal static bool IsProtected(ItemDrop.ItemData item) => IsItemFavorited(item) || IsItemInFavoritedSlot(item);

        /// <summary>The mark flags for this item in this character's copy: a bit set for its favorite (item or slot) and its trash flag, 0 if none.</summary>
        internal static int GetMarks(ItemDrop.ItemData item)
        {
            var flags = 0;
            var mark = GetItemMark(item);
            if (mark == ItemMark.Favorite) flags |= FlagItemFavorite;
            if (mark == ItemMark.Trash) flags |= FlagTrash;
            if (IsItemInFavoritedSlot(item)) flags |= FlagSlotFavorite;
            return flags;
        }

        /// <summary>Item-scope favorite toggle. Refuses when the item is invalid or the character's data is unavailable or read-only, and refuses to
        /// favorite an item that is flagged as trash.</summary>
        internal static MarkResult SetItemFavorited(ItemDrop.ItemData item, bool favorited, Inventory owningInventory = null)
        {
            if (!IsValid(item)) return MarkResult.InvalidItem;
            if (!MarkStore.TryGet(out var data)) return MarkResult.NotReady;
            if (MarkStore.ReadOnly) return MarkResult.ReadOnly;
            var name = item.m_shared.m_name;
            if (favorited)
            {
                var mark = GetItemMark(item);
                if (mark == ItemMark.Favorite) return MarkResult.Unchanged;
                if (mark == ItemMark.Trash) return MarkResult.RefusedIsTrash;
                if (IsPerInstance(item)) Stamp(item, MarkStore.FavoriteValue, owningInventory);
                else data.FavoriteTypes.Add(name);
            }
            else
            {
                var changed = data.FavoriteTypes.Remove(name);
                if (InstanceMarkUnchecked(item) == ItemMark.Favorite)
                {
                    Unstamp(item, owningInventory);
                    changed = true;
                }
                if (!changed) return MarkResult.Unchanged;
            }
            MarkStore.Commit();
            MarkEvents.Raise(item, MarkEvents.Favorite, favorited);
            return MarkResult.Ok;
        }

        /// <summary>Item-scope trash flag toggle. Mirrors SetItemFavorited: refuses to flag an item that is a Favorite, only clears the instance
        /// mark when the stamp actually holds Trash, and commits once.</summary>
        internal static MarkResult SetItemTrashFlagged(ItemDrop.ItemData item, bool trash, Inventory owningInventory = null)
        {
            if (!IsValid(item)) return MarkResult.InvalidItem;
            if (!MarkStore.TryGet(out var data)) return MarkResult.NotReady;
            if (MarkStore.ReadOnly) return MarkResult.ReadOnly;
            var name = item.m_shared.m_name;
            if (trash)
            {
                var mark = GetItemMark(item);
                if (mark == ItemMark.Trash) return MarkResult.Unchanged;
                if (mark == ItemMark.Favorite) return MarkResult.RefusedIsFavorite;
                if (IsPerInstance(item)) Stamp(item, MarkStore.TrashValue, owningInventory);
                else data.TrashTypes.Add(name);
            }
            else
            {
                var changed = data.TrashTypes.Remove(name);
                if (InstanceMarkUnchecked(item) == ItemMark.Trash)
                {
                    Unstamp(item, owningInventory);
                    changed = true;
                }
                if (!changed) return MarkResult.Unchanged;
            }
            MarkStore.Commit();
            MarkEvents.Raise(item, MarkEvents.Trash, trash);
            return MarkResult.Ok;
        }

        internal static MarkResult ToggleItemFavorited(ItemDrop.ItemData item, Inventory owningInventory = null)
            => SetItemFavorited(item, !IsItemFavorited(item), owningInventory);

        internal static MarkResult ToggleItemTrashFlagged(ItemDrop.ItemData item, Inventory owningInventory = null)
            => SetItemTrashFlagged(item, !IsItemTrashFlagged(item), owningInventory);

        /// <summary>Adds or removes a slot from the favourites set and commits - the slot-scope toggle.</summary>
        internal static MarkResult SetSlotFavorited(Vector2i pos, bool favorited)
        {
            // (-1,-1) is the "no position" sentinel; a negative position is never stored.
            if (pos.x < 0 || pos.y < 0) return MarkResult.InvalidItem;
            if (!MarkStore.TryGet(out var data)) return MarkResult.NotReady;
            if (MarkStore.ReadOnly) return MarkResult.ReadOnly;
            var changed = favorited ? data.Slots.Add(pos) : data.Slots.Remove(pos);
            if (!changed) return MarkResult.Unchanged;
            MarkStore.Commit();
            return MarkResult.Ok;
        }

        internal static MarkResult ToggleSlotFavorited(Vector2i pos) => SetSlotFavorited(pos, !IsSlotFavorited(pos));

        /// <summary>Restores an instance mark on an item unless it already carries that mark, then commits. Does nothing for an invalid item, no mark,
        /// or a store that is not loaded or read-only.</summary>
        internal static void RestoreInstanceMark(ItemDrop.ItemData item, ItemMark mark, Inventory owningInventory)
        {
            if (!IsValid(item) || mark == ItemMark.None || !MarkStore.TryGet(out _) || MarkStore.ReadOnly) return;
            if (InstanceMarkUnchecked(item) == mark) return;
            Stamp(item, mark == ItemMark.Favorite ? MarkStore.FavoriteValue : MarkStore.TrashValue, owningInventory);
            MarkStore.Commit();
        }

        // -- Clear-all helpers ---------------------------------------------------------------------------------------------------------------------------

        /// <summary>Remove every favorited name and the favorite stamps on carried items. Advances the favorite generation, which orphans any other
        /// stored favorite stamps. Returns true if the commit succeeded.</summary>
        internal static bool ClearFavorites()
        {
            if (!MarkStore.TryGet(out var data) || MarkStore.ReadOnly) return false;
            RemoveCarriedInstanceMarks(ItemMark.Favorite);
            data.FavoriteTypes.Clear();
            data.FavoriteGeneration++;
            return MarkStore.Commit();
        }

        /// <summary>Trash counterpart: remove every trash-flagged name, advancing the trash generation. Leaves favorites untouched.</summary>
        internal static bool ClearTrash()
        {
            if (!MarkStore.TryGet(out var data) || MarkStore.ReadOnly) return false;
            RemoveCarriedInstanceMarks(ItemMark.Trash);
            data.TrashTypes.Clear();
            data.TrashGeneration++;
            return MarkStore.Commit();
        }

        /// <summary>Remove every slot favorite. Leaves item-name favorites untouched.</summary>
        internal static bool ClearSlots()
        {
            if (!MarkStore.TryGet(out var data) || MarkStore.ReadOnly) return false;
            data.Slots.Clear();
            return MarkStore.Commit();
        }

        /// <summary>Strips the character's instance marks of the given kind from what the player is carrying, and saves the inventory when anything
        /// was removed.</summary>
        static void RemoveCarriedInstanceMarks(ItemMark mark)
        {
            var inventory = Player.m_localPlayer.GetInventory();
            var removed = false;
            foreach (var item in inventory.GetAllItems())
            {
                if (IsValid(item) && InstanceMarkUnchecked(item) == mark)
                {
                    item.m_customData.Remove(MarkStore.ItemKey);
                    removed = true;
                }
            }
            if (removed) inventory.Changed(false, false);
        }

        /// <summary>Every item across the given inventory (or the character's own when null) for which the predicate is true.</summary>
        internal static List<ItemDrop.ItemData> GetItems(Inventory inventory, Func<ItemDrop.ItemData, bool> predicate)
        {
            var result = new List<ItemDrop.ItemData>();
            if (inventory == null && Player.m_localPlayer != null) inventory = Player.m_localPlayer.GetInventory();
            if (inventory == null) return result;
            foreach (var item in inventory.GetAllItems())
                if (predicate(item)) result.Add(item);
            return result;
        }

        static void Stamp(ItemDrop.ItemData item, string value, Inventory owningInventory)
        {
            item.m_customData[MarkStore.ItemKey] = value;
            SaveOwningInventory(item, owningInventory);
        }

        static void Unstamp(ItemDrop.ItemData item, Inventory owningInventory)
        {
            item.m_customData.Remove(MarkStore.ItemKey);
            SaveOwningInventory(item, owningInventory);
        }

        /// <summary>Marks the owning inventory changed after an item edit. Falls back to locating the owning inventory when the caller did not pass
        /// one.</summary>
        internal static void SaveOwningInventory(ItemDrop.ItemData item, Inventory owningInventory)
        {
            var inventory = owningInventory ?? FindOwningInventory(item);
            if (inventory != null) inventory.Changed(false, false);
        }

        /// <summary>The inventory that contains the item, searching the player's then the open container's.</summary>
        static Inventory FindOwningInventory(ItemDrop.ItemData item)
        {
            var playerInventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            if (playerInventory != null && playerInventory.ContainsItem(item)) return playerInventory;
            var container = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;
            var containerInventory = container != null ? container.GetInventory() : null;
            if (containerInventory != null && containerInventory.ContainsItem(item)) return containerInventory;
            return null;
        }
    }
}
