/*
 * Tracks peers on the server, one ServerPeer per connection uid, and checks each peer's player id
 * against its character's ZDO. It sends peers that run the mod a Welcome with the roll settings
 * and a directory of verified peers. Peers are added by FromRpc, LocalPeer or Tick's scan of ZNet
 * peers. OnHello marks a peer as running the mod and sends it its starting data. Tick removes
 * disconnected peers, re-verifies the rest, resends Welcome after a setting change or a new
 * verification, and broadcasts the directory when it has changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ItemFavoriteFramework
{
    // The server keeps one ServerPeer per connected player, identified from its Hello and its
    // character's ZDO, and sends the directory to the mod's peers whenever it changes.
    internal static class ServerSession
    {
        /// <summary>
        /// Bit flags combined into the features byte of Welcome.
        /// </summary>
        internal const byte FeatureRolls = 1; // the server settings below are live
        internal const byte FeatureWishlists = 2;
        // Announced to clients as their roll/lock grace period.
        internal const float StartGraceSeconds = 10f;

        /// <summary>
        /// Keyed by connection uid.
        /// </summary>
        private static readonly Dictionary<long, ServerPeer> peers = new Dictionary<long, ServerPeer>();

        private static bool directoryDirty;
        private static bool welcomeDirty;
        private static bool settingsHooked;

        internal static IEnumerable<ServerPeer> All { get { return peers.Values; } }
        internal static IEnumerable<ServerPeer> IffPeers { get { return peers.Values.Where(p => p.HasIff); } }

        internal static bool Active => ZNet.instance != null && ZNet.instance.IsServer();

        // ---- peer lookup

        internal static ServerPeer FromRpc(ZRpc rpc)
        {
            var znet = ZNet.instance;
            var sender = znet != null ? znet.GetPeer(rpc) : null;
            // Returns null for an unknown or not-yet-ready sender, so callers must handle a
            // missing peer.
            if (sender == null || !sender.IsReady()) return null;

            if (!peers.TryGetValue(sender.m_uid, out var peer))
            {
                peer = new ServerPeer { Uid = sender.m_uid, Peer = sender, Name = sender.m_playerName ?? "" };
                peers[sender.m_uid] = peer;
                directoryDirty = true;
            }
            // Refreshed on every call so the stored ZNetPeer is current.
            peer.Peer = sender;
            return peer;
        }

        // The listen server never receives a message; ZDOMan.GetSessionID names its ZDOs.
        internal static ServerPeer LocalPeer()
        {
            // Marked IsLocal, which keeps Tick's disconnect sweep from removing it.
            long uid = ZDOMan.GetSessionID();
            if (!peers.TryGetValue(uid, out var peer))
            {
                peer = new ServerPeer { Uid = uid, IsLocal = true };
                peers[uid] = peer;
                directoryDirty = true;
            }
            return peer;
        }

        internal static ServerPeer FindByPid(long pid)
        {
            // Pid 0 means not verified and never matches. Verify keeps ids unique, so the first
            // match is the only one.
            if (pid == 0L) return null;
            foreach (var p in peers.Values)
                if (p.Pid == pid) return p;
            return null;
        }

        internal static ServerPeer FindByUid(long uid)
        {
            return peers.TryGetValue(uid, out var peer) ? peer : null;
        }

        // Where a peer is *now*. Server reservations are judged against the requester's live
        // position, not the position they had when they confirmed.
        internal static bool TryGetPosition(ServerPeer peer, out Vector3 position)
        {
            // The position stays zero whenever false is returned.
            position = Vector3.zero;
            if (peer == null) return false;
            if (peer.IsLocal)
            {
                if (Player.m_localPlayer == null) return false;
                position = Player.m_localPlayer.transform.position;
                return true;
            }
            if (peer.Peer == null) return false;
            var zdo = ZDOMan.instance?.GetZDO(peer.Peer.m_characterID);
            // Falls back to the peer's reference position when the server holds no ZDO of the character.
            position = zdo != null ? zdo.GetPosition() : peer.Peer.m_refPos;
            return true;
        }

        // ---- handlers

        internal static void OnHello(ServerPeer from, ZPackage pkg)
        {
            // Fields are read in the order version, claimed player id, wishlist-sharing flag.
            string version = pkg.ReadString();
            long claimedPid = pkg.ReadLong();
            bool sharesWishlist = pkg.ReadBool();
            from.HasIff = true;
            from.ClaimedPid = claimedPid;
            // A pid that differs from the claim is cleared, so Verify checks the claim afresh.
            if (from.Pid != claimedPid) from.Pid = 0; // verified before its Hello as another character
            from.SharesWishlist = sharesWishlist;
            Verify(from);
            directoryDirty = true;

            Logger.LogDebug($"{from.Name} ({from.Uid}) runs ItemFavoriteFramework {version}.");

            SendWelcome(from);
            IffNet.ToPeer(from, IffNet.Directory, BuildDirectory());
            WishlistServer.SendAllTo(from);
            RollServer.SendSnapshotTo(from);
        }

        // Sent on Hello, and again to every peer when a roll setting changes mid-session, so
        // nobody keeps rolling against the old rules until they relog. Carries this peer's own
        // pid so its UI can find the Directory entry describing it.
        private static void SendWelcome(ServerPeer to)
        {
            var pkg = IffNet.NewPackage();
            pkg.Write(ItemFavoriteFramework.PluginVersion);
            byte features = 0;
            if (LootConfig.EnableLootRolls.Value) features |= FeatureRolls;
            if (LootConfig.EnableWishlistSharing.Value) features |= FeatureWishlists;
            pkg.Write(features);
            pkg.Write(LootConfig.RollSeconds.Value);
            // Minutes are sent as seconds; for example, 5 becomes 300.
            pkg.Write(LootConfig.ReserveMinutes.Value * 60f);
            pkg.Write(LootConfig.MaxRollMembers.Value);
            pkg.Write(LootConfig.MaxRequesterDistance.Value);
            pkg.Write(StartGraceSeconds);
            pkg.Write(LootConfig.MaxWishlistEntries.Value);
            // This is 0 until the peer is verified, and Verify then flags it so Welcome is sent
            // again with the real id.
            pkg.Write(to.Pid);
            IffNet.ToPeer(to, IffNet.Welcome, pkg);
        }

        // The character behind an RPC must be the character the peer advertised, and one
        // player id belongs to one connection.
        private static void Verify(ServerPeer peer)
        {
            long pid;
            string name;

            if (peer.IsLocal)
            {
                var local = Player.m_localPlayer;
                if (local == null) return;
                pid = local.GetPlayerID();
                name = local.GetPlayerName();
            }
            else
            {
                if (peer.Peer == null) return;
                var zdo = ZDOMan.instance?.GetZDO(peer.Peer.m_characterID);
                // Nothing changes here, and the next Tick tries again.
                if (zdo == null) return; // not replicated here yet
                pid = zdo.GetLong(ZDOVars.s_playerID, 0L);
                name = zdo.GetString(ZDOVars.s_playerName, peer.Peer.m_playerName);
            }

            // A character whose player id is still 0 cannot be verified yet.
            if (pid == 0L) return;

            // Already verified under this id: only a changed, non-empty name is taken.
            if (peer.Pid == pid)
            {
                if (!string.IsNullOrEmpty(name) && name != peer.Name)
                {
                    peer.Name = name;
                    directoryDirty = true;
                }
                return;
            }

            // A peer whose Hello claimed another id stays unverified with Pid 0.
            if (peer.HasIff && peer.ClaimedPid != 0L && peer.ClaimedPid != pid)
            {
                Logger.LogWarning($"{name} ({peer.Uid}) claimed player id {peer.ClaimedPid} but its character is {pid}; ignoring its loot messages.");
                return;
            }

            // One player id, one connection; the connection that has it keeps it.
            foreach (var other in peers.Values)
            {
                if (other == peer || other.Pid != pid) continue;
                Logger.LogWarning($"{name} ({peer.Uid}) has player id {pid}, already in use by {other.Name} ({other.Uid}); ignoring its loot messages.");
                return;
            }

            peer.Pid = pid;
            if (!string.IsNullOrEmpty(name)) peer.Name = name;
            directoryDirty = true;
            // Only peers that sent Hello are re-welcomed, so they learn their own pid.
            if (peer.HasIff) peer.NeedsWelcome = true;
        }

        // ---- upkeep

        internal static void Tick(float now)
        {
            // Attaches the setting-change handlers on the first tick only.
            HookSettings();

            var znet = ZNet.instance;
            // Rebuilt every tick and used to find tracked peers that are no longer connected.
            var connected = new HashSet<long>();
            foreach (var sender in znet.GetPeers())
            {
                if (sender == null || !sender.IsReady()) continue;
                connected.Add(sender.m_uid);
                if (!peers.TryGetValue(sender.m_uid, out var peer))
                {
                    peer = new ServerPeer { Uid = sender.m_uid, Peer = sender, Name = sender.m_playerName ?? "" };
                    peers[sender.m_uid] = peer;
                    directoryDirty = true;
                }
                peer.Peer = sender;
            }

            // Copied with ToList because Remove changes the dictionary being read.
            foreach (var peer in All.Where(p => !p.IsLocal && !connected.Contains(p.Uid)).ToList())
                Remove(peer);

            foreach (var peer in All.ToList())
                Verify(peer);

            foreach (var peer in IffPeers.ToList())
            {
                // A settings change re-welcomes every peer running the mod, and the flag is
                // cleared only after the loop.
                if (welcomeDirty || peer.NeedsWelcome)
                {
                    peer.NeedsWelcome = false;
                    SendWelcome(peer);
                }
            }
            welcomeDirty = false;

            if (directoryDirty)
            {
                directoryDirty = false;
                // The directory is broadcast only when peers or their details have changed since
                // the last tick.
                IffNet.ToPeers(IffPeers.ToList(), IffNet.Directory, BuildDirectory());
            }
        }

        internal static void OnDisconnect(ZNetPeer peer)
        {
            if (peer == null) return;
            if (peers.TryGetValue(peer.m_uid, out var gone)) Remove(gone);
        }

        private static void Remove(ServerPeer peer)
        {
            peers.Remove(peer.Uid);
            directoryDirty = true;
            RollServer.OnPeerLeft(peer);
            WishlistServer.OnPeerLeft(peer);
        }

        internal static void MarkDirectoryDirty() { directoryDirty = true; }

        private static ZPackage BuildDirectory()
        {
            var pkg = IffNet.NewPackage();
            // Only verified peers are listed, and the count is written first so readers know how
            // many entries follow.
            var verified = All.Where(p => p.Verified).ToList();
            pkg.Write(verified.Count);
            foreach (var peer in verified)
            {
                pkg.Write(peer.Uid);
                pkg.Write(peer.Pid);
                pkg.Write(peer.Name ?? "");
                byte flags = 0;
                // Bit 1 means the peer runs the mod; bit 2 means it shares its wishlist.
                if (peer.HasIff) flags |= 1;
                if (peer.SharesWishlist) flags |= 2;
                pkg.Write(flags);
            }
            return pkg;
        }

        private static void HookSettings()
        {
            if (settingsHooked) return;
            settingsHooked = true;
            // The handler only sets the flag, and the next Tick sends the Welcome messages.
            EventHandler changed = (_, __) => { welcomeDirty = true; };
            LootConfig.EnableLootRolls.SettingChanged += changed;
            LootConfig.EnableWishlistSharing.SettingChanged += changed;
            LootConfig.RollSeconds.SettingChanged += changed;
            LootConfig.ReserveMinutes.SettingChanged += changed;
            LootConfig.MaxRollMembers.SettingChanged += changed;
            LootConfig.MaxRequesterDistance.SettingChanged += changed;
            LootConfig.MaxWishlistEntries.SettingChanged += changed;
        }

        /// <summary>
        /// settingsHooked is left set, so the handlers are not attached a second time after a
        /// reset.
        /// </summary>
        internal static void Reset()
        {
            peers.Clear();
            directoryDirty = false;
            welcomeDirty = false;
        }
    }
}
