/*
 * Keeps the latest wishlist each other player has shared, keyed by player id. Apply replaces or
 * removes a player's share, and every change to the roster calls Wishlists.Touch.
 */
using System.Collections.Generic;

namespace ItemFavoriteFramework
{
    internal static class WishlistRoster
    {
        internal sealed class Shared
        {
            internal long Pid;
            internal string Name;
            /// <summary>
            /// Supplied by the caller, separately from Data.Revision.
            /// </summary>
            internal int Revision;
            internal WishlistData Data;
        }

        private static readonly Dictionary<long, Shared> byPid = new Dictionary<long, Shared>();

        internal static List<Shared> All => new List<Shared>(byPid.Values);
        internal static int Count => byPid.Count;

        internal static bool TryGet(long pid, out Shared shared) => byPid.TryGetValue(pid, out shared);

        // An empty payload is that player clearing their share.
        internal static void Apply(long pid, string name, int revision, byte[] bytes)
        {
            // Player id 0 is ignored.
            if (pid == 0) return;
            if (bytes == null || bytes.Length == 0)
            {
                if (byPid.Remove(pid)) Wishlists.Touch();
                return;
            }
            // An invalid payload is logged and the player's previous share stays in place.
            if (!WishlistData.TryParse(bytes, WishlistData.MaxEntries, out var data, out var error))
            {
                Logger.LogWarning("Ignored " + name + "'s shared wishlist: " + error + ".");
                return;
            }
            // An empty name falls back to the player id's digits.
            byPid[pid] = new Shared { Pid = pid, Name = string.IsNullOrEmpty(name) ? pid.ToString() : name, Revision = revision, Data = data };
            Wishlists.Touch();
        }

        internal static string NameOf(long pid)
        {
            // Players with no share are looked up through ClientSession instead.
            return byPid.TryGetValue(pid, out var shared) ? shared.Name : ClientSession.NameOf(pid);
        }

        internal static void Reset()
        {
            // Returns early when the roster is already empty, which avoids a needless Touch.
            if (byPid.Count == 0) return;
            byPid.Clear();
            Wishlists.Touch();
        }
    }
}
