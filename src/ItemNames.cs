using System;
using System.Collections.Generic;
using UnityEngine;

namespace ItemFavoriteFramework {
    /// <summary>
    /// Replaceable item-name source. Each provider is called with the item and
    /// returns a finished display string for it. The first non-empty reply wins;
    /// with none answering, <see cref="Of"/> falls back to a localized
    /// "name (quality) xstack" label. A provider that throws is skipped, so a
    /// broken one cannot starve the rest.
    /// </summary>
    internal static class ItemNames {
        private static readonly List<Func<ItemDrop.ItemData, string>> providers =
            new List<Func<ItemDrop.ItemData, string>>();

        /// <summary>Registers a display-name provider; ignored if null or already
        /// registered.</summary>
        internal static void Add(Func<ItemDrop.ItemData, string> provider) {
            if (provider != null && !providers.Contains(provider)) providers.Add(provider);
        }

        internal static void Remove(Func<ItemDrop.ItemData, string> provider) {
            providers.Remove(provider);
        }

        internal static string Of(ItemDrop.ItemData item) {
            if (item == null || item.m_shared == null) return "?";
            foreach (Func<ItemDrop.ItemData, string> provider in providers.ToArray()) {
                try {
                    string name = provider(item);
                    if (!string.IsNullOrEmpty(name)) return name;
                } catch (Exception ex) {
                    Logger.LogDebug($"An item name provider threw: {ex.Message}");
                }
            }
            string fallback = Localization.instance != null
                ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
            if (item.m_quality > 1) fallback += $" ({item.m_quality})";
            if (item.m_stack > 1) fallback += $" x{item.m_stack}";
            return fallback;
        }
    }
}
