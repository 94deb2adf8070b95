/*
 * Loads, caches and saves the local character's wishlist as base64 in the player's custom data.
 * TryGet loads lazily whenever Player.m_localPlayer is not the cached owner, Commit writes edits
 * back, and Invalidate drops the cache. A load, a commit and an invalidation that drops data each
 * call Wishlists.Touch, so cached item answers are recomputed. They also raise LocalRevision,
 * which WishlistSync compares to decide what to send. Listeners are called after each commit.
 */
using System;
using System.Collections.Generic;

namespace ItemFavoriteFramework
{
    /// <summary>
    /// The local character's wishlist, kept in the character's custom data under
    /// DataKey, one per character.
    /// </summary>
    internal static class WishlistStore
    {
        internal const string DataKey = "IFF.wishlist";
        internal const string BackupKey = "IFF.wishlist.bak";

        private static readonly List<Action> listeners = new List<Action>();

        private static Player owner;
        private static WishlistData data;

        /// <summary>The local client's ZNet player id, for the server's roster.</summary>
        internal static long PlayerId { get; private set; }

        /// <summary>
        /// The saved list existed but could not be parsed (a newer wishlist than this
        /// build understands). The mod's own changes are then refused, so nobody
        /// unknowingly deletes a list that only the newer version can read.
        /// </summary>
        internal static bool ReadOnly { get; private set; }

        /// <summary>Why ReadOnly is set, for the panel. Null when all is well.</summary>
        internal static string Problem { get; private set; }

        /// <summary>
        /// Local counter that is never saved. It is separate from WishlistData.Revision, which is
        /// saved and sent.
        /// </summary>
        internal static int LocalRevision { get; private set; }

        internal static bool TryGet(out WishlistData result)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                result = null;
                return false;
            }

            // A different character object triggers a reload, and so does a previous load that
            // stopped at player id 0.
            if (!ReferenceEquals(player, owner) || data == null) { Load(player); }

            result = data;
            return data != null;
        }

        internal static void Invalidate()
        {
            bool hadData = data != null;
            owner = null;
            data = null;
            PlayerId = 0;
            ReadOnly = false;
            Problem = null;
            if (hadData)
            {
                LocalRevision++;
                Wishlists.Touch();
            }
        }

        private static void Load(Player player)
        {
            Invalidate();

            long pid = player.GetPlayerID();
            // With id 0, data stays null, so TryGet returns false and tries again on the next
            // call.
            if (pid == 0) { return; }

            WishlistData loaded = null;
            string saved, problem;
            // A missing or empty saved value gives a fresh empty list. Only a value that fails to
            // parse takes the read-only path.
            if (player.m_customData.TryGetValue(DataKey, out saved) && !string.IsNullOrEmpty(saved)
                && !WishlistData.TryParseBase64(saved, out loaded, out problem))
            {
                // The unreadable text is copied to BackupKey and DataKey keeps its value, since
                // Commit refuses to write while ReadOnly.
                player.m_customData[BackupKey] = saved;
                Problem = "This character's saved wishlist is " + problem
                    + ". A copy was kept as 'IFF.wishlist.bak' in the character file, and the wishlist cannot be changed until the matching version of the mod is installed.";
                Logger.LogError(Problem);
                ReadOnly = true;
                loaded = null;
            }

            owner = player;
            // After a failed parse an empty list is still provided, so queries work while ReadOnly
            // blocks edits.
            data = loaded ?? new WishlistData();
            PlayerId = pid;
            LocalRevision++;
            Wishlists.Touch();
        }

        internal static bool Commit()
        {
            if (owner == null || data == null || ReadOnly) { return false; }

            // data.Revision is saved with the list and is the revision WishlistSync sends to the
            // server.
            data.Revision++;
            owner.m_customData[DataKey] = data.ToBase64();
            LocalRevision++;
            Wishlists.Touch();
            NotifyChanged();
            return true;
        }

        internal static void AddListener(Action listener)
        {
            if (listener != null && !listeners.Contains(listener)) { listeners.Add(listener); }
        }

        internal static void RemoveListener(Action listener)
        {
            listeners.Remove(listener);
        }

        internal static void NotifyChanged()
        {
            // Iterates a copy, so a listener can add or remove listeners during the call. A
            // listener that throws is logged and the remaining listeners still run.
            foreach (Action listener in listeners.ToArray())
            {
                try
                {
                    listener();
                }
                catch (Exception ex)
                {
                    Type declaring = listener.Method.DeclaringType;
                    Logger.LogError(string.Format("A wishlist-changed listener ({0}.{1}) threw: {2}",
                        declaring != null ? declaring.FullName : null, listener.Method.Name, ex));
                }
            }
        }
    }
}
