/*
 * Registry of matching rules that other mods add, each a set of callbacks stored under a string
 * id. Callbacks run only through wrappers that catch exceptions and return false or an empty
 * string in their place. A provider that throws MaxFailures times is disabled and from then on
 * behaves as if it were not registered. Every change to the set increments Revision and calls
 * Wishlists.Touch.
 */
using System;
using System.Collections.Generic;
using BepInEx;

namespace ItemFavoriteFramework
{
    internal sealed class WishlistProvider
    {
        /// <summary>
        /// At most WishlistData.MaxProviderLength characters, the limit TryParse applies to a
        /// criterion's Provider field.
        /// </summary>
        internal string Id;
        internal Func<string, string> GetSchema;
        /// <summary>
        /// The only required callback. Any of the others may be null.
        /// </summary>
        internal Func<ItemDrop.ItemData, string, bool> Matches;
        internal Func<string, string> Describe;
        internal Func<ItemDrop.ItemData, string> Suggest;
        /// <summary>
        /// Counts failures from all callbacks together. A fresh registration creates a new object
        /// with a count of zero.
        /// </summary>
        internal int Failures;
        internal bool Disabled;
    }

    internal static class WishlistProviders
    {
        private const int MaxFailures = 5;
        private static readonly Dictionary<string, WishlistProvider> providers = new Dictionary<string, WishlistProvider>(StringComparer.Ordinal);
        /// <summary>
        /// Keeps registration order for All. It must change together with the dictionary.
        /// </summary>
        private static readonly List<WishlistProvider> ordered = new List<WishlistProvider>();

        internal static int Revision { get; private set; }
        internal static IEnumerable<WishlistProvider> All => ordered;

        internal static bool Register(string id, Func<string, string> getSchema, Func<ItemDrop.ItemData, string, bool> matches,
            Func<string, string> describe, Func<ItemDrop.ItemData, string> suggest)
        {
            // Rejects an empty or over-long id and a missing Matches callback.
            if (string.IsNullOrEmpty(id) || id.Length > WishlistData.MaxProviderLength || matches == null) return false;
            Unregister(id); // re-registering (a hot reload, or a mod re-initialising) replaces rather than duplicates
            var provider = new WishlistProvider { Id = id, GetSchema = getSchema, Matches = matches, Describe = describe, Suggest = suggest };
            providers[id] = provider;
            ordered.Add(provider);
            Revision++;
            Wishlists.Touch();
            return true;
        }

        internal static bool Unregister(string id)
        {
            if (id == null || !providers.TryGetValue(id, out var provider)) return false;
            providers.Remove(id);
            ordered.Remove(provider);
            Revision++;
            Wishlists.Touch();
            return true;
        }

        internal static bool TryGet(string id, out WishlistProvider provider)
        {
            provider = null;
            // A disabled provider still sits in the dictionary, so callers see false here, yet
            // Register and Unregister can still find and replace it.
            return id != null && providers.TryGetValue(id, out provider) && !provider.Disabled;
        }

        internal static bool IsRegistered(string id) => TryGet(id, out _);

        /// <summary>
        /// With countFailures false, an exception is logged only at debug level and does not count
        /// toward disabling the provider.
        /// </summary>
        internal static bool Match(string providerId, ItemDrop.ItemData item, string json, bool countFailures = true)
        {
            if (!TryGet(providerId, out var provider)) return false;
            try { return provider.Matches(item, json); }
            catch (Exception e)
            {
                if (countFailures) Fail(provider, "matches", e);
                else Logger.LogDebug("Wishlist provider '" + provider.Id + "' threw on a shared entry: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Takes the provider object rather than an id, so it checks Disabled itself instead of
        /// going through TryGet.
        /// </summary>
        internal static string Schema(WishlistProvider provider, string prefab)
        {
            if (provider.Disabled || provider.GetSchema == null) return "";
            try { return provider.GetSchema(prefab) ?? ""; }
            catch (Exception e) { Fail(provider, "schema", e); return ""; }
        }

        internal static string Describe(string providerId, string json)
        {
            if (!TryGet(providerId, out var provider) || provider.Describe == null) return "";
            try { return provider.Describe(json) ?? ""; }
            catch (Exception e) { Fail(provider, "describe", e); return ""; }
        }

        internal static string Suggest(WishlistProvider provider, ItemDrop.ItemData item)
        {
            // Checks Disabled itself, like Schema.
            if (provider.Disabled || provider.Suggest == null) return "";
            try { return provider.Suggest(item) ?? ""; }
            catch (Exception e) { Fail(provider, "suggest", e); return ""; }
        }

        /// <summary>
        /// Only the first failure logs the full exception. On the fifth failure the provider is
        /// disabled and Revision increments once. After that, Match and Describe stop calling it
        /// and return false or an empty string.
        /// </summary>
        private static void Fail(WishlistProvider provider, string what, Exception e)
        {
            provider.Failures++;
            if (provider.Failures == 1) Logger.LogError($"Wishlist provider '{provider.Id}' threw in {what}: {e}");
            if (provider.Failures >= MaxFailures && !provider.Disabled)
            {
                provider.Disabled = true;
                Revision++;
                Wishlists.Touch();
                Logger.LogError($"Wishlist provider '{provider.Id}' failed {MaxFailures} times and is switched off " +
                                "until the game restarts.");
            }
        }
    }
}
