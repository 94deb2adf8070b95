/*
 * Answers, for any item, whether the local wishlist wants it and which other players' shared lists
 * do, and carries out the edits made to the local list. Lookup is the single query path. It first
 * checks the item's prefab against a set of every prefab named on any list, rebuilt when the
 * revision changes. Only then does it test entries criterion by criterion through
 * WishlistProviders. Edits go through WishlistStore.TryGet, are refused while the store is
 * read-only, and end in WishlistStore.Commit, which calls Touch so every cached answer goes stale.
 * The remaining methods format entries as JSON or text for the panel.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ItemFavoriteFramework
{
    /// <summary>
    /// Everyone's wishlists merged into one table, asked about per item.
    ///
    /// The answer is cached per item, held weakly, and checked against a revision
    /// that any wishlist change bumps and against a fingerprint of the item's
    /// prefab, quality, variant and custom data.
    /// </summary>
    internal static class Wishlists
    {
        /// <summary>
        /// Keyed weakly on the item object, so an answer disappears with its item and the cache
        /// keeps no item alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, Cached> cache
            = new ConditionalWeakTable<ItemDrop.ItemData, Cached>();
        /// <summary>
        /// Shared empty answer for WantedBy, returned instead of allocating a list.
        /// </summary>
        private static readonly List<long> noOne = new List<long>();

        /// <summary>
        /// Starts at 1 while prefabsRevision starts at 0, so the first RefreshPrefabs call always
        /// builds the set.
        /// </summary>
        private static int revision = 1;
        private static int prefabsRevision;
        /// <summary>
        /// Every prefab named by any local or shared entry. A miss here lets Lookup skip the cache
        /// and all criterion matching.
        /// </summary>
        private static readonly HashSet<string> wantedPrefabs = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Call when anyone's list changes.</summary>
        internal static void Touch() { revision++; }

        internal static int Revision { get { return revision; } }

        /// <summary>The canonical prefab name, regardless of which list refers to it by how.</summary>
        internal static string PrefabName(ItemDrop.ItemData item)
        {
            if (item == null) { return null; }

            // The drop prefab's name wins, and ObjectDB is asked only when the item has none.
            if (item.m_dropPrefab != null) { return item.m_dropPrefab.name; }

            GameObject prefab;
            if (item.m_shared != null && ObjectDB.instance != null
                && ObjectDB.instance.TryGetItemPrefab(item.m_shared, out prefab))
            {
                return prefab.name;
            }
            return null;
        }

        internal static string DisplayName(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) { return ""; }

            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            // A prefab with no ItemDrop in ObjectDB is shown by its prefab name.
            if (drop == null) { return prefab; }

            string name = drop.m_itemData.m_shared.m_name;
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        // ---- matching ------------------------------------------------------

        /// <summary>True when every criterion of the entry holds for the item.</summary>
        internal static bool EntryMatches(WishlistEntry entry, ItemDrop.ItemData item, string prefab, bool ownEntry = true)
        {
            // Prefabs compare ordinally, so case matters. An entry with no criteria matches every
            // item of its prefab.
            if (entry == null || !string.Equals(entry.Prefab, prefab, StringComparison.Ordinal)) { return false; }

            for (int i = 0; i < entry.Criteria.Count; i++)
            {
                WishlistCriterion c = entry.Criteria[i];
                // ownEntry tells the provider whether the entry is the local player's own or comes
                // from another player's shared list.
                if (!WishlistProviders.Match(c.Provider, item, c.Json, ownEntry)) { return false; }
            }
            return true;
        }

        /// <summary>True when your own list asks for this exact thing.</summary>
        internal static bool IsWishlisted(ItemDrop.ItemData item) { return LocalMatch(item) != null; }

        /// <summary>The matching entry on YOUR OWN list, or null.</summary>
        internal static WishlistEntry LocalMatch(ItemDrop.ItemData item)
        {
            Cached cached = Lookup(item);
            return cached == null ? null : cached.Local;
        }

        /// <summary>Other players whose shared lists ask for this item, in roster order.</summary>
        internal static List<long> WantedBy(ItemDrop.ItemData item)
        {
            Cached cached = Lookup(item);
            // The returned list is the cached instance or the shared empty list, so changing it
            // would change later answers.
            return cached != null && cached.WantedBy != null ? cached.WantedBy : noOne;
        }

        internal static List<string> WantedByNames(ItemDrop.ItemData item)
        {
            List<long> pids = WantedBy(item);
            List<string> names = new List<string>();
            for (int i = 0; i < pids.Count; i++)
            {
                // Names are listed in the same order as the pids.
                names.Add(WishlistRoster.NameOf(pids[i]));
            }
            return names;
        }

        /// <summary>
        /// The shared lookup behind every query. An answer is kept on the item until
        /// any list changes or the item's fingerprint does.
        /// </summary>
        private static Cached Lookup(ItemDrop.ItemData item)
        {
            // Invalid items, and items whose prefab no list names, get null, which the queries
            // above read as wanted by no one.
            if (!Marks.IsValid(item)) { return null; }

            RefreshPrefabs();
            string prefab = PrefabName(item);
            if (prefab == null || !wantedPrefabs.Contains(prefab)) { return null; }

            int fingerprint = Fingerprint(item);

            Cached cached;
            // Example: an answer built at revision 7 is reused until a commit raises revision to
            // 8, or until, say, a quality change alters the fingerprint.
            if (cache.TryGetValue(item, out cached)
                && cached.Revision == revision && cached.Fingerprint == fingerprint)
            {
                return cached;
            }

            // A stale Cached object is reused, so its fields are reset before recomputing.
            if (cached == null) { cached = cache.GetOrCreateValue(item); }
            cached.Revision = revision;
            cached.Fingerprint = fingerprint;
            cached.Local = null;
            cached.WantedBy = null;

            WishlistData local;
            if (WishlistStore.TryGet(out local))
            {
                for (int i = 0; i < local.Entries.Count; i++)
                {
                    // Only the first matching local entry, in list order, is kept.
                    if (EntryMatches(local.Entries[i], item, prefab))
                    {
                        cached.Local = local.Entries[i];
                        break;
                    }
                }
            }

            List<WishlistRoster.Shared> roster = WishlistRoster.All;
            for (int p = 0; p < roster.Count; p++)
            {
                // The local player's own shared copy on the roster is skipped, since the local
                // list answered for it above.
                if (roster[p].Pid == WishlistStore.PlayerId) { continue; }

                List<WishlistEntry> entries = roster[p].Data.Entries;
                for (int i = 0; i < entries.Count; i++)
                {
                    if (EntryMatches(entries[i], item, prefab, false))
                    {
                        if (cached.WantedBy == null) { cached.WantedBy = new List<long>(); }
                        cached.WantedBy.Add(roster[p].Pid);
                        // One match per player is enough, so each pid is added once, in roster
                        // order.
                        break;
                    }
                }
            }

            return cached;
        }

        private static void RefreshPrefabs()
        {
            WishlistData local;
            // TryGet runs before the revision check because it may load a new character, which
            // calls Touch. Checking afterwards makes the set rebuild for the new list.
            WishlistStore.TryGet(out local);

            if (prefabsRevision == revision) { return; }
            prefabsRevision = revision;
            wantedPrefabs.Clear();

            if (local != null)
            {
                for (int i = 0; i < local.Entries.Count; i++) { wantedPrefabs.Add(local.Entries[i].Prefab); }
            }
            List<WishlistRoster.Shared> roster = WishlistRoster.All;
            for (int p = 0; p < roster.Count; p++)
            {
                List<WishlistEntry> entries = roster[p].Data.Entries;
                for (int i = 0; i < entries.Count; i++) { wantedPrefabs.Add(entries[i].Prefab); }
            }
        }

        /// <summary>Built from fields only, no call out.</summary>
        private static int Fingerprint(ItemDrop.ItemData item)
        {
            // Uses identity hashes of the shared data and the custom-data dictionary, not their
            // contents, so no item code runs. Example: with a shared-data hash of 10, quality 3
            // and variant 1, h becomes 10*31+3 = 313, then 313*31+1 = 9704.
            int h = RuntimeHelpers.GetHashCode(item.m_shared);
            h = h * 31 + item.m_quality;
            h = h * 31 + item.m_variant;
            h = h * 31 + RuntimeHelpers.GetHashCode(item.m_customData);
            h = h * 31 + item.m_customData.Count;
            foreach (KeyValuePair<string, string> kv in item.m_customData)
            {
                // Values are folded in by string identity with XOR, so their order does not matter
                // and keys are not hashed. Replacing a value with a new string of the same text
                // usually changes the fingerprint.
                h ^= RuntimeHelpers.GetHashCode(kv.Value) * 397;
            }
            return h;
        }

        // ---- mutations -----------------------------------------------------

        internal static WishResult Toggle(ItemDrop.ItemData item)
        {
            if (!Marks.IsValid(item)) { return WishResult.InvalidItem; }

            WishlistData data;
            if (!WishlistStore.TryGet(out data)) { return WishResult.NotReady; }
            if (WishlistStore.ReadOnly) { return WishResult.ReadOnly; }

            string prefab = PrefabName(item);
            if (prefab == null) { return WishResult.InvalidItem; }

            // Removes every entry that matches the item, possibly several. A new entry is added
            // only when none matched.
            if (data.Entries.RemoveAll(e => EntryMatches(e, item, prefab)) > 0)
            {
                WishlistStore.Commit();
                return WishResult.Removed;
            }
            return AddFromItem(item);
        }

        /// <summary>Adds every suggestion the item supports, capped at four criteria.</summary>
        internal static WishResult AddFromItem(ItemDrop.ItemData item)
        {
            if (!Marks.IsValid(item)) { return WishResult.InvalidItem; }

            string prefab = PrefabName(item);
            if (prefab == null) { return WishResult.InvalidItem; }

            List<WishlistCriterion> criteria = new List<WishlistCriterion>();
            foreach (WishlistProvider provider in WishlistProviders.All)
            {
                // Providers are tried in WishlistProviders.All order. Ones with no suggestion are
                // skipped without using a slot.
                if (criteria.Count >= WishlistData.MaxCriteria) { break; }

                string json = WishlistProviders.Suggest(provider, item);
                if (!string.IsNullOrEmpty(json)) { criteria.Add(MakeCriterion(provider.Id, json)); }
            }
            // Entries added here always have autoNeed false. If no provider suggests anything, the
            // entry has no criteria and matches every item of that prefab.
            return Add(prefab, criteria, false);
        }

        internal static WishlistCriterion MakeCriterion(string providerId, string json)
        {
            string desc = WishlistProviders.Describe(providerId, json);
            // Example: with no description, a 100-character json becomes its first 60 characters
            // plus "...", 63 in all, before the MaxDescLength cap below.
            if (string.IsNullOrEmpty(desc)) { desc = json.Length > 60 ? json.Substring(0, 60) + "..." : json; }
            if (desc.Length > WishlistData.MaxDescLength) { desc = desc.Substring(0, WishlistData.MaxDescLength); }

            return new WishlistCriterion { Provider = providerId, Json = json, Desc = desc };
        }

        internal static WishResult Add(string prefab, List<WishlistCriterion> criteria, bool autoNeed)
        {
            if (string.IsNullOrEmpty(prefab) || prefab.Length > WishlistData.MaxPrefabLength) { return WishResult.InvalidItem; }

            WishlistData data;
            if (!WishlistStore.TryGet(out data)) { return WishResult.NotReady; }
            if (WishlistStore.ReadOnly) { return WishResult.ReadOnly; }

            // A null list counts as no criteria.
            criteria = criteria ?? new List<WishlistCriterion>();
            if (criteria.Count > WishlistData.MaxCriteria) { return WishResult.InvalidItem; }
            foreach (WishlistCriterion c in criteria)
            {
                if (string.IsNullOrEmpty(c.Provider) || c.Provider.Length > WishlistData.MaxProviderLength
                    || (c.Json ?? "").Length > WishlistData.MaxCriterionJson)
                {
                    return WishResult.InvalidItem;
                }
            }

            foreach (WishlistEntry existing in data.Entries)
            {
                // The duplicate check runs before the size check, so re-adding an existing entry
                // to a full list returns Unchanged, not Full.
                if (SameEntry(existing, prefab, criteria)) { return WishResult.Unchanged; }
            }
            if (data.Entries.Count >= WishlistData.MaxEntries) { return WishResult.Full; }

            // NextId is advanced past each id handed out here, so a new entry does not reuse the
            // id just given.
            WishlistEntry entry = new WishlistEntry { Id = data.NextId++, Prefab = prefab, AutoNeed = autoNeed };
            entry.Criteria.AddRange(criteria);

            data.Entries.Add(entry);
            WishlistStore.Commit();
            return WishResult.Added;
        }

        private static bool SameEntry(WishlistEntry entry, string prefab, List<WishlistCriterion> criteria)
        {
            // Compares prefab, then each criterion's provider and json in order. Desc and AutoNeed
            // are ignored, and the same criteria in another order count as a different entry.
            if (entry.Prefab != prefab || entry.Criteria.Count != criteria.Count) { return false; }

            for (int i = 0; i < criteria.Count; i++)
            {
                if (entry.Criteria[i].Provider != criteria[i].Provider || entry.Criteria[i].Json != criteria[i].Json) { return false; }
            }
            return true;
        }

        internal static WishResult Update(WishlistEntry edited)
        {
            WishlistData data;
            if (!WishlistStore.TryGet(out data)) { return WishResult.NotReady; }
            if (WishlistStore.ReadOnly) { return WishResult.ReadOnly; }

            // The same limits as Add: the saved list is read back under them.
            if (edited.Criteria.Count > WishlistData.MaxCriteria) { return WishResult.InvalidItem; }
            foreach (WishlistCriterion c in edited.Criteria)
            {
                if (string.IsNullOrEmpty(c.Provider) || c.Provider.Length > WishlistData.MaxProviderLength || (c.Json ?? "").Length > WishlistData.MaxCriterionJson) { return WishResult.InvalidItem; }
            }

            // The entry is found by Id, and the edited object itself replaces the old one in the
            // list.
            int index = data.Entries.FindIndex(e => e.Id == edited.Id);
            if (index < 0) { return WishResult.InvalidItem; }

            data.Entries[index] = edited;
            WishlistStore.Commit();
            return WishResult.Changed;
        }

        internal static bool Remove(int id)
        {
            WishlistData data;
            if (!WishlistStore.TryGet(out data) || WishlistStore.ReadOnly) { return false; }

            // When no entry has this id, nothing is committed and false is returned.
            int removed = data.Entries.RemoveAll(e => e.Id == id);
            if (removed == 0) { return false; }

            WishlistStore.Commit();
            return true;
        }

        internal static int RemoveByPrefab(string prefab)
        {
            WishlistData data;
            if (!WishlistStore.TryGet(out data) || WishlistStore.ReadOnly) { return 0; }

            int removed = data.Entries.RemoveAll(e => string.Equals(e.Prefab, prefab, StringComparison.Ordinal));
            // Commits only when something was removed, and returns the count either way.
            if (removed > 0) { WishlistStore.Commit(); }
            return removed;
        }

        internal static bool Clear()
        {
            WishlistData data;
            if (!WishlistStore.TryGet(out data) || WishlistStore.ReadOnly) { return false; }
            // An already empty list counts as cleared, without a commit or revision bump.
            if (data.Entries.Count == 0) { return true; }

            data.Entries.Clear();
            return WishlistStore.Commit();
        }

        // ---- json for the panel --------------------------------------------

        internal static string ToJson(WishlistData data)
        {
            // Null data gives an array with no entries.
            JsonBuilder json = new JsonBuilder().BeginArray(null);
            if (data != null)
            {
                for (int i = 0; i < data.Entries.Count; i++) { AppendEntry(json, data.Entries[i]); }
            }
            return json.EndArray().ToString();
        }

        internal static void AppendEntry(JsonBuilder json, WishlistEntry entry)
        {
            // DisplayName is looked up on every call, so the name follows the current
            // localization.
            json.BeginObject(null).Num("id", entry.Id).Str("prefab", entry.Prefab)
                .Str("name", DisplayName(entry.Prefab)).Bool("autoNeed", entry.AutoNeed)
                .BeginArray("criteria");

            for (int i = 0; i < entry.Criteria.Count; i++)
            {
                WishlistCriterion c = entry.Criteria[i];
                json.BeginObject(null).Str("provider", c.Provider).Str("json", c.Json).Str("desc", c.Desc).EndObject();
            }
            json.EndArray().EndObject();
        }

        /// <summary>
        /// Reads {"providerId": {...}, ...}. A value that is a string passes through
        /// verbatim; anything else is serialized.
        /// </summary>
        internal static bool TryParseCriteria(string criteriaJson, out List<WishlistCriterion> criteria)
        {
            criteria = new List<WishlistCriterion>();
            // Null or empty input is a valid, empty set of criteria.
            if (string.IsNullOrEmpty(criteriaJson)) { return true; }

            IDictionary<string, object> parsed = Json.ParseObject(criteriaJson);
            if (parsed == null) { return false; }

            foreach (KeyValuePair<string, object> kv in parsed)
            {
                // Example: {"a":"x","b":{"n":1}} gives json x for provider a, and the serialized
                // form of {"n":1} for provider b.
                string json = kv.Value as string ?? SimpleJson.SimpleJson.SerializeObject(kv.Value);
                criteria.Add(MakeCriterion(kv.Key, json));
            }
            // Too many criteria returns false, but the list is still filled. Per-criterion length
            // limits are left to Add and Update.
            return criteria.Count <= WishlistData.MaxCriteria;
        }

        internal static string Describe(WishlistEntry entry)
        {
            string name = DisplayName(entry.Prefab);
            if (entry.Criteria.Count == 0) { return name; }

            List<string> parts = new List<string>();
            for (int i = 0; i < entry.Criteria.Count; i++) { parts.Add(entry.Criteria[i].Desc); }
            // Example: two criteria described a and b read as "Name (a, b)".
            return name + " (" + string.Join(", ", parts.ToArray()) + ")";
        }

        /// <summary>
        /// One answer per item. It holds the revision and fingerprint it was built for, the first
        /// matching local entry, and the other players that want the item (null when none).
        /// </summary>
        private sealed class Cached
        {
            internal int Revision, Fingerprint;
            internal WishlistEntry Local;
            internal List<long> WantedBy;
        }
    }
}
