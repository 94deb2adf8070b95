using System;
using System.Collections.Generic;
using System.Globalization;

namespace ItemFavoriteFramework
{
    /// <summary>
    /// The active character's mark set: a custom-data blob on the character keeps each character's favorites separate, so another character starts
    /// with their own favorites and trash flags.
    ///
    /// Per-item stamps are keyed by the character's player ID and hold the current favorite or trash generation.
    /// </summary>
    internal static class MarkStore
    {
        /// <summary>The custom-data key holding the character's mark set.</summary>
        internal const string DataKey = "IFF.data";

        /// <summary>Key under which an unreadable mark blob is copied before the store goes read-only.</summary>
        internal const string BackupKey = "IFF.data.bak";

        /// <summary>Prefix of the per-item mark stamp key, written at runtime as "IFF.mark.<playerID>".</summary>
        internal const string ItemKeyPrefix = "IFF.mark.";

        static Player owner;             // the player the cached mark set belongs to, null while none is loaded
        static MarkData data;            // the cached mark set, null while none is loaded

        /// <summary>The active character's ID, 0 while none is loaded.</summary>
        internal static long PlayerId { get; private set; }

        /// <summary>The custom-data key for the active character's per-instance stamp.</summary>
        internal static string ItemKey { get; private set; }

        /// <summary>The stamp values for the active character, generation included: "F:<generation>" and "T:<generation>". Advancing a
        /// character's generation orphans every stamp naming the previous one.</summary>
        internal static string FavoriteValue { get; private set; }
        internal static string TrashValue { get; private set; }

        /// <summary>True when the active character's saved data could not be read (see the error in Problem): favorites are shown but cannot be
        /// changed, and nothing is written to this character.</summary>
        internal static bool ReadOnly { get; private set; }
        internal static string Problem { get; private set; }

        /// <summary>The active character's mark set, or false when there is no local player. Loads the blob once per player; when it cannot be
        /// read the store comes back read-only with defaults.</summary>
        internal static bool TryGet(out MarkData result)
        {
            var player = Player.m_localPlayer;
            if (player == null) { result = null; return false; }
            if (player != owner || data == null) Load(player);
            result = data;
            return data != null;
        }

        /// <summary>Forgets the cached mark set. The reload is lazy: the next TryGet finds owner == null and loads fresh from the local player.
        /// Nothing is written now.</summary>
        internal static void Invalidate()
        {
            owner = null;
            data = null;
            PlayerId = 0;
            ItemKey = null;
            FavoriteValue = null;
            TrashValue = null;
            ReadOnly = false;
            Problem = null;
        }

        /// <summary>Caches the player's mark set and key material. A blob that fails to parse yields an empty set in read-only mode: the blob is left
        /// exactly as it is.</summary>
        static void Load(Player player)
        {
            Invalidate();
            var id = player.GetPlayerID();
            if (id == 0) return;

            MarkData loaded = null;
            string value;
            // An unreadable blob is copied under BackupKey and left in place; the store then goes read-only.
            if (player.m_customData.TryGetValue(MarkStore.DataKey, out value) && !string.IsNullOrEmpty(value) && !MarkData.TryParse(value, out loaded, out var reason))
            {
                player.m_customData[MarkStore.BackupKey] = value;
                Problem = "This character's saved favorites are " + reason + ". A copy was kept as '" + MarkStore.BackupKey +
                    "' in the character file, and favorites cannot be changed until the matching version of the mod is installed.";
                Logger.LogError(Problem);
                ReadOnly = true;
                loaded = null;   // shown as defaults
            }
            owner = player;
            data = loaded ?? new MarkData();
            PlayerId = id;
            RefreshKeys();
        }

        /// <summary>Recomputes the per-character key material. Called on load and after every commit, so a generation bump takes effect.</summary>
        static void RefreshKeys()
        {
            ItemKey = MarkStore.ItemKeyPrefix + PlayerId.ToString(CultureInfo.InvariantCulture);
            FavoriteValue = "F:" + data.FavoriteGeneration.ToString(CultureInfo.InvariantCulture);
            TrashValue = "T:" + data.TrashGeneration.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Writes the cached mark set into the player's custom data and notifies the listeners. A read-only store (see Load) is never
        /// written back. Returns false when there is nothing to commit to.</summary>
        internal static bool Commit()
        {
            if (owner == null || data == null || ReadOnly) return false;
            owner.m_customData[MarkStore.DataKey] = data.ToBase64();
            RefreshKeys();
            NotifyChanged();
            return true;
        }

        // -- Listeners ----------------------------------------------------------------------------------------------------------------------------------

        /// <summary>Listeners are notified after any committed item or slot mark change.</summary>
        static readonly List<Action> listeners = new List<Action>();
        internal static void AddListener(Action listener) { if (listener != null && !listeners.Contains(listener)) listeners.Add(listener); }
        internal static void RemoveListener(Action listener) => listeners.Remove(listener);

        /// <summary>Snapshot, then invoke, so a listener that registers or unregisters in its callback cannot break the iteration.</summary>
        internal static void NotifyChanged()
        {
            foreach (var listener in listeners.ToArray())
            {
                try { listener(); }
                catch (Exception e) { Logger.LogError("A favorites-changed listener (" + listener.Method.DeclaringType?.FullName + "." + listener.Method.Name + ") threw: " + e); }
            }
        }
    }
}
