using HarmonyLib;
using UnityEngine;

namespace ItemFavoriteFramework
{
    // One reset point for the session, wishlist and roll state, so that leaving a world
    // does not carry any of it into the next one.
    internal static class WorldSession
    {
        internal static void Reset()
        {
            ServerSession.Reset();
            ClientSession.Reset();
            WishlistServer.Reset();
            WishlistSync.Reset();
            WishlistRoster.Reset();
            WishlistNotifier.Reset();
            RollServer.Reset();
            RollClient.Reset();
            RollLocks.Reset();
            IffNet.Reset();
        }
    }

    // The seconds-driven updates, run once a frame, each system on its own interval.
    internal static class WorldTick
    {
        private static float nextServer;
        private static float nextServerSlow;
        private static float nextClient;
        private static float nextNotifier;

        internal static void Run()
        {
            var znet = ZNet.instance;
            if (znet == null) return;
            float now = Time.realtimeSinceStartup;

            if (znet.IsServer())
            {
                if (now >= nextServer) { nextServer = now + 0.1f; Guard("rolls (server)", () => RollServer.Tick(now)); }
                if (now >= nextServerSlow) { nextServerSlow = now + 0.5f; Guard("sessions (server)", () => ServerSession.Tick(now)); Guard("wishlists (server)", () => WishlistServer.Tick(now)); }
            }

            if (Player.m_localPlayer == null) return;

            Guard("roll keys", RollClient.PollKeys);
            Guard("wishlist key", WishlistPanel.PollKey);
            Guard("roll window", RollWindow.Update);

            if (now >= nextClient)
            {
                nextClient = now + 0.25f;
                Guard("session (client)", () => ClientSession.Tick(now));
                Guard("wishlist sync", () => WishlistSync.Tick(now));
                Guard("roll locks", () => RollLocks.Tick(now));
                Guard("rolls (client)", () => RollClient.Tick(now));
            }
            if (now >= nextNotifier) { nextNotifier = now + 1f; Guard("wishlist notices", () => WishlistNotifier.Tick(now)); }
        }

        // Contains a failure in one system, so the systems after it still run, and logs each
        // system's first failure in full and later ones at debug level.
        private static void Guard(string what, System.Action action)
        {
            try
            {
                action();
            }
            catch (System.Exception ex)
            {
                if (reported.Add(what))
                    Logger.LogError($"The {what} update failed; further errors from it are only logged at debug level: {ex}");
                else
                    Logger.LogDebug($"The {what} update failed again: {ex.Message}");
            }
        }

        private static readonly System.Collections.Generic.HashSet<string> reported =
            new System.Collections.Generic.HashSet<string>();
    }

    /// <summary>The game's connection and world events that start and stop the session.</summary>
    internal static class WorldSessionPatches
    {
        /// <summary>Each new connection, on the server and on a client, carries the mod's messages.</summary>
        [HarmonyPatch(typeof(ZNet), "OnNewConnection", typeof(ZNetPeer))]
        internal static class NewConnection
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                IffNet.RegisterRpcs(__instance, peer);
            }
        }

        /// <summary>A peer leaving the server passes in its open rolls and withdraws its shared wishlist.</summary>
        [HarmonyPatch(typeof(ZNet), "Disconnect", typeof(ZNetPeer))]
        internal static class Disconnect
        {
            private static void Prefix(ZNet __instance, ZNetPeer peer)
            {
                if (__instance.IsServer()) ServerSession.OnDisconnect(peer);
            }
        }

        /// <summary>Leaving the world.</summary>
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        internal static class Shutdown
        {
            private static void Postfix()
            {
                WorldSession.Reset();
            }
        }
    }
}
