using System.Collections.Generic;

namespace ItemFavoriteFramework
{
    /// <summary>
    /// This client's half of the link probe: one Hello as soon as the local character exists, the server's Welcome back with its settings, the
    /// directory of players the server sends, and the wishlists it forwards.
    /// </summary>
    internal static class ClientSession
    {
        internal static bool Welcomed { get; private set; }
        internal static string ServerVersion { get; private set; } = "";
        internal static byte Features { get; private set; }

        // The settings the server sends in its Welcome; the defaults apply until then.
        internal static int RollSeconds { get; private set; } = 30;
        internal static float ReserveSeconds { get; private set; } = 300f;
        internal static int MaxRollMembers { get; private set; } = 10;
        internal static float MaxRequesterDistance { get; private set; } = 100f;
        internal static float StartGraceSeconds { get; private set; } = 10f;
        internal static int MaxWishlistEntries { get; private set; } = 100;
        // Feature bits in the Welcome: 1 loot rolls, 2 wishlist sharing.
        internal static bool RollsEnabled => Welcomed && (Features & ServerSession.FeatureRolls) != 0;
        internal static bool WishlistsEnabled => Welcomed && (Features & ServerSession.FeatureWishlists) != 0;

        static readonly Dictionary<long, DirEntry> byPid = new();
        static readonly Dictionary<long, DirEntry> byUid = new();
        internal static IEnumerable<DirEntry> Directory => byPid.Values;
        // The character ID the server echoes back in its Welcome.
        internal static long VerifiedPid { get; private set; }

        internal sealed class DirEntry { internal long Uid; internal long Pid; internal string Name; internal bool HasIff; internal bool Shares; }

        static bool helloSent;
        static float helloSentAt;

        /// <summary>The panel's one-line account of where the probe stands.</summary>
        internal static string Status
        {
            get
            {
                if (ZNet.instance == null) return "not in a world";
                if (Welcomed) return "server runs ItemFavoriteFramework " + ServerVersion;
                if (!helloSent) return "waiting for the character to load";
                if (UnityEngine.Time.realtimeSinceStartup - helloSentAt > 10f) return "the server does not run this mod (no answer)";
                return "waiting for the server";
            }
        }

        // Sends the Hello once, as soon as the local character is loaded and there is a server to send it to.
        internal static void Tick(float now)
        {
            if (helloSent || ZNet.instance == null) return;
            var player = Player.m_localPlayer;
            if (player == null || player.GetPlayerID() == 0) return;           // no character yet, or the rare all-0 ID
            if (!ZNet.instance.IsServer() && ZNet.instance.GetServerRPC() == null) return;
            var pkg = IffNet.NewPackage();
            pkg.Write(ItemFavoriteFramework.PluginVersion);
            pkg.Write(player.GetPlayerID());
            // Whether this client's ShareWishlist setting is on.
            pkg.Write(LootConfig.ShareWishlist.Value);
            helloSent = true;
            helloSentAt = now;
            IffNet.ToServer(IffNet.Hello, pkg);
        }

        internal static void OnWelcome(ZPackage pkg)
        {
            var wasEnabled = WishlistsEnabled;
            ServerVersion = pkg.ReadString();
            Features = pkg.ReadByte();
            RollSeconds = pkg.ReadInt();
            ReserveSeconds = pkg.ReadSingle();
            MaxRollMembers = pkg.ReadInt();
            MaxRequesterDistance = pkg.ReadSingle();
            StartGraceSeconds = pkg.ReadSingle();
            MaxWishlistEntries = pkg.ReadInt();
            VerifiedPid = pkg.ReadLong();
            var first = !Welcomed;
            Welcomed = true;
            if (first) Logger.LogInfo("The server runs ItemFavoriteFramework " + ServerVersion +
                ": loot rolls " + (RollsEnabled ? "on" : "off") + ", wishlist sharing " + (WishlistsEnabled ? "on" : "off") + ".");
            if (!WishlistsEnabled) WishlistRoster.Reset();   // drops rosters shown before wishlist sharing was turned off
            if (first || (!wasEnabled && WishlistsEnabled)) WishlistSync.ForceResend();
        }

        internal static void OnDirectory(ZPackage pkg)
        {
            byPid.Clear();
            byUid.Clear();
            var count = pkg.ReadInt();
            for (var i = 0; i < count; i++)
            {
                var entry = new DirEntry { Uid = pkg.ReadLong(), Pid = pkg.ReadLong(), Name = pkg.ReadString() };
                var bits = pkg.ReadByte();
                entry.HasIff = (bits & 1) != 0;
                entry.Shares = (bits & 2) != 0;
                byPid[entry.Pid] = entry;
                byUid[entry.Uid] = entry;
            }
        }

        internal static void OnWishlistOf(ZPackage pkg)
        {
            var pid = pkg.ReadLong();
            var name = pkg.ReadString();
            var revision = pkg.ReadInt();
            var body = pkg.ReadByteArray();
            WishlistRoster.Apply(pid, name, revision, body);
        }

        internal static string NameOf(long pid)
        {
            if (byPid.TryGetValue(pid, out var entry) && !string.IsNullOrEmpty(entry.Name)) return entry.Name;
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == pid) return Player.m_localPlayer.GetPlayerName();
            return pid.ToString();
        }

        /// <summary>The character pid the server's directory last paired with this account uid, 0 if none.</summary>
        internal static long PidOfUid(long uid) => byUid.TryGetValue(uid, out var entry) ? entry.Pid : 0;

        internal static long PidOfName(string name)
        {
            foreach (var entry in byPid.Values)
                if (System.String.Equals(entry.Name, name, System.StringComparison.OrdinalIgnoreCase)) return entry.Pid;
            return 0;
        }

        internal static bool TryGetEntry(long pid, out DirEntry entry) => byPid.TryGetValue(pid, out entry);

        internal static void Reset()
        {
            byPid.Clear();
            byUid.Clear();
            helloSent = false;
            Welcomed = false;
            ServerVersion = "";
            Features = 0;
            VerifiedPid = 0;
            RollSeconds = 30; ReserveSeconds = 300f; MaxRollMembers = 10;
            MaxRequesterDistance = 100f; StartGraceSeconds = 10f; MaxWishlistEntries = 100;
        }
    }
}
