/*
 * Keeps a registry of mark kinds that other mods add by id, and reads and writes those marks on
 * items. A mark is stored only as a key in the item's m_customData: the key's presence means
 * marked, and its value is never read. The types list keeps registration order, which First and
 * All follow, while byId gives an exact, case-sensitive lookup. Set enforces one mark per group,
 * saves the owning inventory, raises an unmark event for each kind it displaced and then one for
 * the requested change, and notifies the store once.
 */
using System;
using System.Collections.Generic;
using ItemFavoriteFramework.Common;

namespace ItemFavoriteFramework
{
    // ==================================================================
    /// <summary>
    ///   A mark kind the framework does not know about, registered by another mod. It is stored in
    ///   ItemDrop.ItemData.m_customData under KeyPrefix + its id, so it travels with the item
    ///   wherever the item's custom data goes.
    /// </summary>
    internal sealed class CustomMarkType
    {
        internal string Id;      //What callers call it. Not persisted.
        internal string Group;   //"" for none
        internal UnityEngine.Color Color;
        internal UnityEngine.Sprite Icon;
        internal string TooltipToken;
        internal string Key;     //prefix + Id: the key used in the item's custom data
    }

    internal static class CustomMarks
    {
        /// <summary>
        /// Each kind's storage key is this prefix plus its id; for example, id "quest" is stored as
        /// "IFF.custom.quest".
        /// </summary>
        internal const string KeyPrefix = "IFF.custom.";

        /// <summary>
        /// Registration order is kept here, so First returns the earliest-registered kind an item
        /// holds, and Set scans this list for group members.
        /// </summary>
        private static readonly List<CustomMarkType> types = new List<CustomMarkType>();
        private static readonly Dictionary<string, CustomMarkType> byId =
            new Dictionary<string, CustomMarkType>(StringComparer.Ordinal);

        internal static bool Any { get { return types.Count > 0; } }

        internal static bool Register(string id, string group, UnityEngine.Color color, UnityEngine.Sprite icon,
            string tooltipToken)
        {
            // Rejects a null or empty id, and any id that contains a space, newline or tab; other
            // characters are accepted.
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(new[] { ' ', '\n', '\t' }) >= 0) return false;

            CustomMarkType existing;
            // Re-registering a known id updates only its colour, icon and tooltip; its group, key
            // and place in the order stay as first registered, and true is still returned.
            if (byId.TryGetValue(id, out existing))
            {
                existing.Color = color;
                existing.Icon = icon;
                existing.TooltipToken = tooltipToken ?? "";
                return true;
            }

            CustomMarkType type = new CustomMarkType
            {
                Id = id, Group = group ?? "", Color = color, Icon = icon,
                TooltipToken = tooltipToken ?? "", Key = KeyPrefix + id
            };
            types.Add(type);
            byId[id] = type;
            return true;
        }

        /// <summary>
        /// Checks for null first, because Dictionary.ContainsKey throws on a null key.
        /// </summary>
        internal static bool IsRegistered(string id) { return id != null && byId.ContainsKey(id); }

        // ------------------------------------------------------------------

        internal static bool Has(ItemDrop.ItemData item, string id)
        {
            CustomMarkType type;
            // Only registered kinds count, so an item that carries a custom-data key for an id
            // never registered here reads as unmarked.
            return item?.m_customData != null && id != null && byId.TryGetValue(id, out type)
                && item.m_customData.ContainsKey(type.Key);
        }

        internal static CustomMarkType First(ItemDrop.ItemData item)
        {
            // Returns the first match in registration order; if an item holds two ungrouped kinds,
            // the one registered earlier wins.
            if (item?.m_customData == null || types.Count == 0 || item.m_customData.Count == 0) return null;
            foreach (CustomMarkType type in types) if (item.m_customData.ContainsKey(type.Key)) return type;
            return null;
        }

        /// <summary>
        /// This is a lazy iterator, so the null and empty checks run only when the caller starts
        /// enumerating.
        /// </summary>
        internal static IEnumerable<CustomMarkType> All(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null) yield break;
            if (item.m_customData.Count == 0) yield break;
            foreach (CustomMarkType type in types)
                if (item.m_customData.ContainsKey(type.Key)) yield return type;
        }

        /// <summary>
        /// Always returns a new list, which is empty for a null item or an item with no registered
        /// marks.
        /// </summary>
        internal static List<string> Get(ItemDrop.ItemData item)
        {
            List<string> ids = new List<string>();
            foreach (CustomMarkType type in All(item)) ids.Add(type.Id);
            return ids;
        }

        /// <summary>
        ///   Marks or unmarks one registered custom kind on an item.
        /// </summary>
        internal static bool Set(ItemDrop.ItemData item, string id, bool marked)
        {
            CustomMarkType type;
            if (!Marks.IsValid(item) || id == null || !byId.TryGetValue(id, out type)) return false;
            // Asking for the state the item already has returns true without saving, raising
            // events or notifying the store.
            if (item.m_customData.ContainsKey(type.Key) == marked) return true;

            List<CustomMarkType> displaced = new List<CustomMarkType>();
            if (marked)
            {
                // One kind per group: drop the item's other custom members first, so each of them
                // gets its own event below too.
                if (type.Group.Length > 0)
                    foreach (CustomMarkType other in types)
                        if (other != type && other.Group == type.Group && item.m_customData.Remove(other.Key))
                            displaced.Add(other);
                // The value "1" is only a placeholder, since every reader here checks for the key
                // alone.
                item.m_customData[type.Key] = "1";
            }
            else item.m_customData.Remove(type.Key);

            // The inventory is saved before any listener is called, and that happens after the
            // item's custom data already holds the final state.
            Marks.SaveOwningInventory(item, null);

            // Displaced kinds are reported first, then the requested one; for example, marking
            // blue in a group where the item had red raises (red, false) and then (blue, true).
            foreach (CustomMarkType other in displaced) MarkEvents.Raise(item, other.Id, false);
            MarkEvents.Raise(item, type.Id, marked);
            // Called once per change, after every event, however many kinds were displaced.
            MarkStore.NotifyChanged();
            return true;
        }
    }
}
