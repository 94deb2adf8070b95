using System;
using System.Collections.Generic;

namespace ItemFavoriteFramework
{
    /// <summary>
    /// Wire format and plumbing for the ItemFavoriteFramework mod traffic (wishlist rosters, loot rolls, and the link probe), carried on
    /// ZPackage RPCs registered per peer.
    ///
    /// Every message starts with this mod's own one-byte payload version; a receiver that does not recognise it drops the message and logs it
    /// once, so older and newer builds coexisting produce nothing worse than a message that is ignored.
    /// </summary>
    internal static class IffNet
    {
        // The mod's own payload version, carried in the first byte of every package.
        internal const byte Protocol = 1;

        // The largest package this mod sends.
        internal const int MaxPayload = 200000;

        const string Prefix = "BralaDex.ItemFavoriteFramework.";
        internal const string Hello = Prefix + "Hello";             // client → server: version, character pid, share-wishlist flag
        internal const string Welcome = Prefix + "Welcome";         // server → client: probe answer: version, features byte, the server's loot settings
        internal const string Directory = Prefix + "Directory";     // server → client: account and character IDs, names and this mod's flags
        internal const string WishlistPut = Prefix + "WishlistPut"; // client → server: replace this character's wishlist
        internal const string WishlistOf = Prefix + "WishlistOf";   // server → client: one roster (pid, name, revision, body)
        internal const string RollStart = Prefix + "RollStart";     // client → server: begin a roll
        internal const string RollAck = Prefix + "RollAck";         // server → client: answer to a roll start
        internal const string RollPrompt = Prefix + "RollPrompt";   // server → client: ask for a vote
        internal const string RollVote = Prefix + "RollVote";       // client → server: a vote
        internal const string RollProgress = Prefix + "RollProgress"; // server → client: progress of a roll
        internal const string RollResult = Prefix + "RollResult";   // server → client: outcome of a roll
        internal const string Locks = Prefix + "Locks";             // server → client: item locks
        internal const string RollNotice = Prefix + "RollNotice";   // server → client: a notice about a roll

        /// <summary>Registers the mod's handlers on a peer's ZRpc: the server's handlers on a server, the client's otherwise. A package whose
        /// first byte is not Protocol is logged once and dropped.</summary>
        internal static void RegisterRpcs(ZNet znet, ZNetPeer peer)
        {
            if (znet.IsServer())
            {
                foreach (var route in serverHandlers)
                {
                    var name = route.Key;
                    peer.m_rpc.Register<ZPackage>(name, (rpc, pkg) => DispatchServer(name, ServerSession.FromRpc(rpc), pkg));
                }
            }
            else
            {
                foreach (var route in clientHandlers)
                {
                    var name = route.Key;
                    peer.m_rpc.Register<ZPackage>(name, (rpc, pkg) => DispatchClient(name, pkg));
                }
            }
        }

        internal static ZPackage NewPackage()
        {
            var pkg = new ZPackage();
            pkg.Write(Protocol);
            return pkg;
        }

        // Sends a message to the server. On the server itself the message goes straight to the server's handler, with a copy of the package so
        // no two handlers share one package cursor. Dropped when there is no server connection.
        internal static void ToServer(string name, ZPackage pkg)
        {
            var znet = ZNet.instance;
            if (znet == null || TooBig(name, pkg)) return;
            if (znet.IsServer())
            {
                DispatchServer(name, ServerSession.LocalPeer(), new ZPackage(pkg.GetArray()));
                return;
            }
            var rpc = znet.GetServerRPC();
            rpc?.Invoke(name, pkg);
        }

        internal static void ToPeer(ServerPeer peer, string name, ZPackage pkg)
        {
            if (peer == null || TooBig(name, pkg)) return;
            if (peer.IsLocal)
            {
                DispatchClient(name, new ZPackage(pkg.GetArray()));
                return;
            }
            var rpc = peer.Peer?.m_rpc;
            rpc?.Invoke(name, pkg);
        }

        internal static void ToPeers(IEnumerable<ServerPeer> peers, string name, ZPackage pkg)
        {
            foreach (var peer in peers) ToPeer(peer, name, pkg);
        }

        static bool TooBig(string name, ZPackage pkg)
        {
            if (pkg.Size() <= MaxPayload) return false;
            Logger.LogError("Not sending " + name + ": " + pkg.Size() + " bytes is over the " + MaxPayload + "-byte limit for one message.");
            return true;
        }

        static void DispatchServer(string name, ServerPeer from, ZPackage pkg)
        {
            if (from == null) return;
            try
            {
                var protocol = pkg.ReadByte();
                if (protocol != Protocol)
                {
                    ReportOnce(name + ".protocol", from.Name + " (" + from.Uid + ") speaks loot protocol " + protocol +
                        ", this server " + Protocol + "; " +
                        "its wishlist and roll messages are ignored until both run the same version of the mod.");
                    return;
                }
                if (serverHandlers.TryGetValue(name, out var handler)) handler(from, pkg);
            }
            catch (Exception e) { ReportOnce(name, "Handling " + name + " from " + from.Name + " (" + from.Uid + ") failed: " + e); }
        }

        static void DispatchClient(string name, ZPackage pkg)
        {
            try
            {
                var protocol = pkg.ReadByte();
                if (protocol != Protocol)
                {
                    ReportOnce(name + ".protocol", "The server speaks loot protocol " + protocol + ", this client " + Protocol + ". " +
                        "Wishlist sharing and loot rolls stay off until both run the same version of the mod.");
                    return;
                }
                if (clientHandlers.TryGetValue(name, out var handler)) handler(pkg);
            }
            catch (Exception e) { ReportOnce(name, "Handling " + name + " from the server failed: " + e); }
        }

        // One failure repeats forever: log it once, quieter after.
        static readonly HashSet<string> reportedFailures = new();
        static void ReportOnce(string key, string message)
        {
            if (reportedFailures.Add(key)) Logger.LogError(message);
            else Logger.LogDebug(message);
        }

        // Forgets the failures already reported, so a fresh one is logged again.
        internal static void Reset()
        {
            reportedFailures.Clear();
        }

        // Route tables: message name to handler.
        static readonly Dictionary<string, Action<ServerPeer, ZPackage>> serverHandlers = new()
        {
            { Hello, ServerSession.OnHello },
            { WishlistPut, WishlistServer.OnPut },
            { RollStart, RollServer.OnStart },
            { RollVote, RollServer.OnVote },
        };

        static readonly Dictionary<string, Action<ZPackage>> clientHandlers = new()
        {
            { Welcome, ClientSession.OnWelcome },
            { Directory, ClientSession.OnDirectory },
            { WishlistOf, ClientSession.OnWishlistOf },
            { RollAck, RollClient.OnAck },
            { RollPrompt, RollClient.OnPrompt },
            { RollProgress, RollClient.OnProgress },
            { RollResult, RollClient.OnResult },
            { Locks, RollLocks.OnLocks },
            { RollNotice, RollClient.OnNotice },
        };
    }

    /// <summary>
    /// One client connection to this server, as seen by the server, with its account and character identities and its pending wishlist state.
    /// </summary>
    internal sealed class ServerPeer
    {
        internal long Uid;                  // account ID
        internal string Name = "";          // the character's name
        internal ZNetPeer Peer;             // null for the server player itself
        internal bool IsLocal;
        internal bool HasIff;
        internal bool SharesWishlist;       // the wishlist-share flag from the peer's Hello
        internal long ClaimedPid;           // the character ID named in the peer's Hello
        internal long Pid;                  // the verified character ID, 0 until verified
        internal float LastWishlistApplied = -999f;
        internal bool NeedsWelcome;
        internal float Tokens = -1f;
        internal float TokensAt;
        internal bool HasPendingWishlist;
        internal bool PendingShare;
        internal int PendingRevision;
        internal byte[] PendingWishlist;
        internal bool Verified => Pid != 0;
    }
}
