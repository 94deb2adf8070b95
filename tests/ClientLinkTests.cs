/*
 * Runs this test process as a game client, or as a listen host, against other game processes
 * started through GameProcess and against raw sockets speaking the game's peer protocol through
 * RawPeer. Each test quits the world it finds and starts its own on a fresh port from
 * GameProcess.FreePort. Frames here are stepped by hand, 0.1 s of game time each, while the other
 * processes run on their own clocks, so every cross-process check polls with a time limit: Wait
 * pumps frames until a condition holds, and StoneTooltip keeps asking the other client for its
 * tooltip.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace ItemFavoriteFramework.Tests
{
    /// <summary>
    /// The server link and wishlist sharing as a client sees them (jobs 21, 22, 23, 28): this process is the client, against an
    /// example server with another example client, or against a raw server; and the server's identity rules against raw peers.
    /// </summary>
    public class ClientLinkTests : WorldTest
    {
        /// <summary>
        /// Console lines for another game process: hold Alt and Shift, click slot (0,0), release
        /// both, the chord that toggles that item on the wishlist; the test then waits for Wood to
        /// be wanted by that player.
        /// </summary>
        private static readonly string[] WishWood = { "!hold LeftAlt", "!hold LeftShift", "!click 0 0", "!release LeftAlt", "!release LeftShift" };

        /// <summary>Runs this process's frames (0.1 s each, a little real time between) until OK holds.</summary>
        private static void Wait(Func<bool> ok, string what, double seconds = 15)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!ok())
            {
                // The time is checked before each poll, so a wait that never succeeds fails naming
                // what it waited for; each poll runs one frame.
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what);
                Pump(1);
            }
        }

        /// <summary>
        /// Each frame advances 0.1 s of game time, and the sleep gives real time to the other
        /// processes and the sockets: twelve frames with a 150 ms sleep take about 1.8 s of real
        /// time but only 1.2 s of game time.
        /// </summary>
        private static void Pump(int frames, int sleep = 30)
        {
            for (int i = 0; i < frames; i++) { Frame.Run(0.1f); Thread.Sleep(sleep); }
        }

        /// <summary>The other client's tooltip of its slot (1,0), Stone, once it satisfies OK; this client runs its frames meanwhile.</summary>
        private static string StoneTooltip(GameProcess other, Func<string, bool> ok)
        {
            string output = "";
            Wait(() =>
            {
                // The line count is taken first so WaitFor sees only this round's output; the echo
                // of !wait 0 marks its end, and five frames run here so this client keeps
                // exchanging data meanwhile.
                int from = other.Count;
                other.Send("!tooltip 1 0", "!wait 0");
                Pump(5);
                output = other.WaitFor("[Host] wait 0 s", from);
                return ok(output);
            }, "the other client's tooltip");
            return output;
        }

        [Fact]
        public void ClientTakesTheServersWordSharesItsListAndStartsCleanInTheNextWorld()
        {
            // ShareWishlist is switched off below and restored in finally, since the setting is
            // shared with the other tests.
            bool share = LootConfig.ShareWishlist.Value;
            GameHost.Quit();
            int port = GameProcess.FreePort();
            using GameProcess server = new GameProcess("--server " + port);
            using GameProcess a = new GameProcess("--connect " + port + " --name A");
            try
            {
                GameHost.Start(DataDir, Character, ZNet.Mode.Client, port);
                // As a client the status first says it is waiting; the Welcome then fills in the
                // server's version and features.
                Assert.StartsWith("waiting", ClientSession.Status);
                Wait(() => ClientSession.Welcomed, "the Welcome");
                Assert.Equal("server runs ItemFavoriteFramework 1.0.0", ClientSession.Status);
                Assert.StartsWith("{\"iff\":true,\"protocol\":1,\"version\":\"1.0.0\",\"rolls\":false,\"wishlists\":true,\"rollSeconds\":30,", API.GetServerFeaturesJson());

                // A changed server setting, edited in the server's file while it runs, reaches this client in a new Welcome.
                string cfg = System.IO.Path.Combine(server.Data, "BepInEx", "config", ItemFavoriteFramework.PluginGUID + ".cfg");
                // The server reads its config file while running: turning rolls on and changing 30
                // to 17 seconds must produce a new Welcome, which gets a longer wait than the
                // default.
                System.IO.File.WriteAllText(cfg, System.IO.File.ReadAllText(cfg).Replace("EnableLootRolls = false", "EnableLootRolls = true").Replace("RollSeconds = 30", "RollSeconds = 17"));
                Wait(() => ClientSession.RollsEnabled, "the new Welcome", 20);
                Assert.Contains("\"rollSeconds\":17,", API.GetServerFeaturesJson());

                a.Send(WishWood);
                // The other client's wish reaches this one through the server; its player id is
                // then looked up by name for the later checks.
                Wait(() => API.GetWantedByJson(Item("Wood")).Contains("\"name\":\"A\""), "A's wish");
                long pidOfA = ClientSession.PidOfName("A");
                Assert.Contains("\"name\":\"A\",\"iff\":true,\"sharesWishlist\":true", API.GetConnectedPlayersJson());
                Assert.Contains("\"name\":\"" + Character + "\",\"iff\":true,\"sharesWishlist\":true", API.GetConnectedPlayersJson());
                Assert.Contains("\"Wood\"", API.GetPlayerWishlistJson(pidOfA));
                // A Wood drop spawned here shows the other player's wish in its hover text.
                Assert.Contains("Wanted by A", GameHost.SpawnItem("Wood", 1, 3f).GetHoverText());

                // My own wish goes out 2 s after the change (held back while 1.7 s pass here), and sharing off withdraws it.
                Assert.True(API.AddWishlistEntry("Stone", null));
                Pump(12, 150);
                // Taken after those 1.2 s of game time, the first tooltip must not yet name this
                // character; then the wish must arrive, and switching sharing off must withdraw
                // it.
                Assert.DoesNotContain(Character, StoneTooltip(a, o => true));
                StoneTooltip(a, o => o.Contains("Wanted by " + Character));
                LootConfig.ShareWishlist.Value = false;
                StoneTooltip(a, o => !o.Contains(Character));
                LootConfig.ShareWishlist.Value = share;

                GameHost.Quit();
                // Quitting resets the session: not welcomed, no roster and no players, and the
                // features fall back to defaults, rollSeconds 30 though the server last said 17.
                Assert.False(ClientSession.Welcomed);
                Assert.Equal(0, WishlistRoster.Count);
                Assert.Equal("[]", API.GetConnectedPlayersJson());
                Assert.EndsWith("\"rollSeconds\":30,\"reserveSeconds\":300,\"maxMembers\":10}", API.GetServerFeaturesJson());

                // The next world hears it all again; then A leaves: the directory comes again without A, and A's list is gone.
                Thread.Sleep(500);
                GameHost.Start(DataDir, Character, ZNet.Mode.Client, port);
                // Waits until the roster again holds one list and the other client is listed
                // again.
                Wait(() => WishlistRoster.Count == 1 && API.GetConnectedPlayersJson().Contains("\"name\":\"A\""), "A's list again");
                a.Quit();
                Wait(() => !API.GetConnectedPlayersJson().Contains("\"name\":\"A\""), "the directory without A");
                Wait(() => API.GetPlayerWishlistJson(pidOfA) == "[]", "A's list withdrawn");
                Assert.Equal("[]", API.GetWantedByJson(Item("Wood")));
                GameHost.Quit();
                // Quit sends !quit and fails if the server does not exit within 15 s.
                server.Quit();
            }
            finally
            {
                LootConfig.ShareWishlist.Value = share;
            }
        }

        [Fact]
        public void ClientSaysWhenTheServerDoesNotAnswerAndIgnoresAnotherProtocolOnce()
        {
            GameHost.Quit();
            int port = GameProcess.FreePort();
            // A bare TcpListener stands in for the server, so the test can send and check each
            // protocol message by hand.
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            try
            {
                GameHost.Start(DataDir, Character, ZNet.Mode.Client, port);
                using RawPeer server = new RawPeer(listener.AcceptTcpClient());
                Frames(3);
                // Until the server's PeerInfo arrives the client waits for its character; after
                // it, the client sends its Hello and waits for the server.
                Assert.Equal("waiting for the character to load", ClientSession.Status);
                server.Send("PeerInfo", RawPeer.Package(p => { p.Write(server.Uid); p.Write(""); p.Write(new DateTime(2020, 1, 1).Ticks); p.Write(ZDOID.None); }));
                Frames(3);
                Assert.Equal("waiting for the server", ClientSession.Status);
                // The Hello carries the mod version, this character's player id and a flag set
                // true.
                ZPackage hello = Assert.Single(server.Received("Hello"));
                Assert.Equal("1.0.0", hello.ReadString());
                Assert.Equal(Me.GetPlayerID(), hello.ReadLong());
                Assert.True(hello.ReadBool());
                // 100 frames are 10 s of game time with no Welcome, after which the status says
                // the server does not run the mod.
                Frames(100);
                Assert.Equal("the server does not run this mod (no answer)", ClientSession.Status);

                // The Welcome body: version 1.2.0, settings of which the features JSON below
                // echoes rollSeconds 45, reserveSeconds 120 and maxMembers 4, then this player's
                // id.
                Action<ZPackage> welcome = p =>
                {
                    p.Write("1.2.0"); p.Write((byte)3); p.Write(45); p.Write(120f); p.Write(4); p.Write(50f); p.Write(10f); p.Write(20);
                    p.Write(Me.GetPlayerID());
                };
                int logged = ManualLogSource.Lines.Count;
                // The same Welcome twice under protocol 2 logs exactly one error and leaves the
                // client unwelcomed.
                server.Mod("Welcome", 2, welcome);
                server.Mod("Welcome", 2, welcome);
                Frames(3);
                Assert.Single(ManualLogSource.Lines.Skip(logged), l => l.StartsWith("[Error") && l.Contains("The server speaks loot protocol 2"));
                Assert.False(ClientSession.Welcomed);
                Assert.StartsWith("{\"iff\":false,", API.GetServerFeaturesJson());

                // Under protocol 1 the same body is accepted and the version and settings are
                // taken over.
                server.Mod("Welcome", 1, welcome);
                Frames(3);
                Assert.Equal("server runs ItemFavoriteFramework 1.2.0", ClientSession.Status);
                Assert.Equal("{\"iff\":true,\"protocol\":1,\"version\":\"1.2.0\",\"rolls\":true,\"wishlists\":true,\"rollSeconds\":45,\"reserveSeconds\":120,\"maxMembers\":4}",
                    API.GetServerFeaturesJson());

                // The server refuses the first two rolls and accepts the third: only the drop StartRollForItem spawned for a refused roll goes.
                string rollId = "", error = "", me = "[\"" + Me.GetPlayerID() + "\"]";
                // Three rolls: Wood through StartRollForItem, which spawns its own drop, then the
                // drop spawned here, then Stone through StartRollForItem. The fake server refuses
                // the first two and accepts the third, so the refused Wood drop goes while the own
                // drop and the accepted Stone drop stay: drops + 1.
                ItemDrop own = GameHost.SpawnItem("Wood", 5, 3f);
                int drops = ItemDrop.s_instances.Count;
                Assert.True(API.StartRollForItem(Item("Wood"), Me.transform.position, me, "{}", ref rollId, ref error), error);
                Assert.True(API.StartRoll(own, me, "{}", ref rollId, ref error), error);
                Assert.True(API.StartRollForItem(Item("Stone"), Me.transform.position, me, "{}", ref rollId, ref error), error);
                Frames(3);
                int answered = 0;
                foreach (ZPackage start in server.Received("RollStart"))
                {
                    int requestNo = start.ReadInt();
                    ZDOID drop = start.ReadZDOID();
                    long nonce = start.ReadLong();
                    bool accept = ++answered == 3;
                    // The RollAck echoes the request number, drop and nonce read from each
                    // RollStart; a refusal carries the reason tooFar.
                    server.Mod("RollAck", 1, p => { p.Write(requestNo); p.Write(drop); p.Write(nonce); p.Write(accept); p.Write(accept ? "" : "tooFar"); });
                }
                Frames(3);
                Assert.Equal(3, answered);
                Assert.Equal(drops + 1, ItemDrop.s_instances.Count);
                // A destroyed Unity object tests false, so true means the drop made here survived
                // its refused roll.
                Assert.True(own);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void ServerVerifiesTheCharacterTheHelloClaimsAndGivesAPlayerIdOneConnection()
        {
            GameHost.Quit();
            int port = GameProcess.FreePort();
            GameHost.Start(DataDir, Character, ZNet.Mode.ListenHost, port);

            // The server holds the character (player id 778) before its Hello claims 779, as when a client joins.
            using RawPeer liar = new RawPeer(port, 778);
            // Having claimed 779 though the server holds it as 778, this peer is not listed and
            // its Wood wish is not relayed.
            Frames(6);
            liar.Hello(779);
            liar.Put(1, "Wood");
            Frames(8);
            Assert.DoesNotContain("\"player\":\"778\"", API.GetConnectedPlayersJson());
            Assert.Equal("[]", API.GetPlayerWishlistJson(778));

            // Two connections with one player id: the first keeps it, the second is not verified and its list not relayed.
            using RawPeer first = new RawPeer(port), second = new RawPeer(port);
            // Both raw peers claim 777: the player list holds 777 exactly once, and only the first
            // peer's Stone reaches that list, not the second's Resin.
            Frames(6);
            first.Hello(777);
            second.Hello(777);
            first.Put(1, "Stone");
            second.Put(1, "Resin");
            Frames(8);
            Assert.Single(Regex.Matches(API.GetConnectedPlayersJson(), "\"player\":\"777\""));
            Assert.Contains("\"Stone\"", API.GetPlayerWishlistJson(777));
            Assert.DoesNotContain("\"Resin\"", API.GetPlayerWishlistJson(777));
        }
    }
}
