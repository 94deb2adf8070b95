/*
 * Client and server halves of wishlist sharing. On the client, WishlistSync.Tick compares the
 * store's LocalRevision, the share setting and the player id with what it last sent. After a short
 * delay it sends the share flag, the saved revision and the list bytes. On the server, OnPut only
 * parks the newest package on the peer. WishlistServer.Tick later applies it at a limited rate,
 * validates it, keeps it in an in-memory roster keyed by player id and relays it to the other
 * peers, and removals go out as a record with empty name and bytes.
 */
using System.Linq;

namespace ItemFavoriteFramework
{
    /// <summary>
    /// Pushes the local wishlist to the server, debounced.
    /// </summary>
    internal static class WishlistSync
    {
        private const float Debounce = 2f;

        private static int sentRevision = -1;
        private static bool sentShare;
        private static long sentPid;
        private static float dueAt = -1f;

        /// <summary>Re-send on the next tick even if nothing changed (e.g. on connect).</summary>
        internal static void ForceResend() { sentRevision = -1; dueAt = -1f; }

        internal static void Tick(float now)
        {
            if (!ClientSession.WishlistsEnabled) { return; }

            WishlistData data;
            if (!WishlistStore.TryGet(out data)) { return; }

            bool share = LootConfig.ShareWishlist.Value;
            long pid = WishlistStore.PlayerId;

            // Nothing new to send. Clearing dueAt makes a later change start a fresh delay.
            if (sentRevision == WishlistStore.LocalRevision && sentShare == share && sentPid == pid)
            {
                dueAt = -1f;
                return;
            }

            if (dueAt < 0f)
            {
                // Example: after ForceResend or Reset, dueAt is set to now and the next tick
                // sends. Otherwise a change first seen at 10.0 is sent on the first tick at or
                // after 12.0, and changes in between do not push dueAt back.
                dueAt = sentRevision < 0 ? now : now + Debounce;
                return;
            }
            if (now < dueAt) { return; }

            ZPackage pkg = IffNet.NewPackage();
            pkg.Write(share);
            pkg.Write(data.Revision);
            // When not sharing, an empty array is sent, and the server's Apply takes that as
            // removal from the roster.
            pkg.Write(share ? data.ToBytes() : new byte[0]);
            IffNet.ToServer(IffNet.WishlistPut, pkg);

            // Recording LocalRevision and pid, not data.Revision, means switching to another
            // character also counts as something to send.
            sentRevision = WishlistStore.LocalRevision;
            sentShare = share;
            sentPid = pid;
            dueAt = -1f;
        }

        internal static void Reset()
        {
            sentRevision = -1;
            sentPid = 0;
            dueAt = -1f;
        }
    }

    /// <summary>
    /// The server's store of everyone's shared wishlist, in memory only.
    /// </summary>
    internal static class WishlistServer
    {
        private sealed class Stored
        {
            internal string Name;
            internal int Revision;
            internal byte[] Bytes;
        }

        /// <summary>Accepted at most once per this interval per peer, timed on the server.</summary>
        private const float MinInterval = 2f;

        private static readonly System.Collections.Generic.Dictionary<long, Stored> roster
            = new System.Collections.Generic.Dictionary<long, Stored>();

        internal static void OnPut(ServerPeer from, ZPackage pkg)
        {
            // Each put overwrites the previous pending values, so only the newest package waiting
            // for a peer is applied.
            from.PendingShare = pkg.ReadBool();
            from.PendingRevision = pkg.ReadInt();
            from.PendingWishlist = pkg.ReadByteArray();
            from.HasPendingWishlist = true;
        }

        internal static void Tick(float now)
        {
            if (!LootConfig.EnableWishlistSharing.Value)
            {
                // Turning sharing off on the server announces every removal, so
                // everyone's view of the shared lists clears together.
                if (roster.Count > 0)
                {
                    // Keys are copied first because RemoveAndAnnounce removes from roster during
                    // the loop. Passing null excludes no peer from the announcements.
                    foreach (long pid in System.Linq.Enumerable.ToList(roster.Keys)) { RemoveAndAnnounce(pid, null); }
                }
                // Packages received while sharing is off are discarded, not applied later.
                foreach (ServerPeer peer in ServerSession.All) { peer.HasPendingWishlist = false; }
                return;
            }

            foreach (ServerPeer peer in System.Linq.Enumerable.ToList(ServerSession.All))
            {
                if (!peer.HasPendingWishlist) { continue; }
                // Unverified peers keep their package pending. Example: a peer applied at 5.0
                // whose next put arrives at 6.0 waits for the first tick at or after 7.0, and any
                // puts in between replace it.
                if (!peer.Verified || now - peer.LastWishlistApplied < MinInterval) { continue; }

                peer.LastWishlistApplied = now;
                peer.HasPendingWishlist = false;
                Apply(peer, peer.PendingShare, peer.PendingRevision, peer.PendingWishlist);
            }
        }

        private static void Apply(ServerPeer peer, bool share, int revision, byte[] bytes)
        {
            if (peer.SharesWishlist != share)
            {
                peer.SharesWishlist = share;
                // The share flag is recorded even when the list is then removed or rejected below.
                ServerSession.MarkDirectoryDirty();
            }

            int max = LootConfig.MaxWishlistEntries.Value;
            // Not sharing, an empty list, or MaxWishlistEntries of zero or less all remove the
            // peer's entry and tell the others.
            if (!share || bytes == null || bytes.Length == 0 || max <= 0)
            {
                RemoveAndAnnounce(peer.Pid, peer);
                return;
            }

            WishlistData parsed;
            string problem;
            if (!WishlistData.TryParse(bytes, max, out parsed, out problem))
            {
                Logger.LogWarning(string.Format("Rejected {0}'s wishlist ({1}): {2}.", peer.Name, peer.Uid, problem));
                // On a parse failure the peer's previously stored list, if any, stays in the
                // roster unchanged.
                return;
            }

            // The stored bytes are re-serialized from the parsed data rather than kept as
            // received.
            Stored stored = new Stored { Name = peer.Name, Revision = revision, Bytes = parsed.ToBytes() };
            roster[peer.Pid] = stored;

            ZPackage pkg = Build(peer.Pid, stored);
            // The sender is left out of the broadcast.
            IffNet.ToPeers(System.Linq.Enumerable.Where(ServerSession.IffPeers, p => !ReferenceEquals(p, peer)).ToList(),
                IffNet.WishlistOf, pkg);
        }

        private static void RemoveAndAnnounce(long pid, ServerPeer except)
        {
            // Nothing is announced when the player had no stored list.
            if (!roster.Remove(pid)) { return; }

            ZPackage pkg = Build(pid, new Stored { Name = "", Revision = 0, Bytes = new byte[0] });
            IffNet.ToPeers(System.Linq.Enumerable.Where(ServerSession.IffPeers, p => !ReferenceEquals(p, except)).ToList(),
                IffNet.WishlistOf, pkg);
        }

        /// <summary>
        /// Writes pid, name, revision and bytes in that order, turning null name or bytes into
        /// empty values.
        /// </summary>
        private static ZPackage Build(long pid, Stored stored)
        {
            ZPackage pkg = IffNet.NewPackage();
            pkg.Write(pid);
            pkg.Write(stored.Name ?? "");
            pkg.Write(stored.Revision);
            pkg.Write(stored.Bytes ?? new byte[0]);
            return pkg;
        }

        /// <summary>
        /// Catches one peer up with every stored list except its own, one package per player.
        /// </summary>
        internal static void SendAllTo(ServerPeer peer)
        {
            foreach (System.Collections.Generic.KeyValuePair<long, Stored> kv in roster)
            {
                if (kv.Key == peer.Pid) { continue; }
                IffNet.ToPeer(peer, IffNet.WishlistOf, Build(kv.Key, kv.Value));
            }
        }

        internal static void OnPeerLeft(ServerPeer peer)
        {
            // Only verified peers can have been applied in Tick, so only they are looked up for
            // removal.
            if (peer.Verified) { RemoveAndAnnounce(peer.Pid, peer); }
        }

        internal static int Count { get { return roster.Count; } }

        internal static void Reset() { roster.Clear(); }
    }
}
