/*
 * Wishlist sharing over the server link is tested in two ways. Two tests start separate game
 * processes, either a dedicated server with two clients or a listen host with one client. They
 * drive those processes with console commands and "!" input lines and wait for their output. The
 * third test restarts this process's world as a listen host and connects a RawPeer that writes the
 * link's messages by hand. The server's checks on protocol, entry cap, relay rate and the sharing
 * setting can then be read back through the API.
 */
using System.Linq;
using Xunit;

namespace ItemFavoriteFramework.Tests
{
    /// <summary>
    /// The server link and wishlist sharing (jobs 21, 22, 28): across real game processes of the example, and the server's
    /// rules in this process against a raw peer that speaks the wire format.
    /// </summary>
    public class ServerLinkTests : WorldTest
    {
        /// <summary>
        /// Printed by each process on joining; it reflects those processes' settings, with rolls
        /// off and sharing on.
        /// </summary>
        private const string WelcomeLine = "The server runs ItemFavoriteFramework 1.0.0: loot rolls off, wishlist sharing on.";


        /// <summary>
        /// Holds Alt and Shift, clicks inventory slot (0,0) and releases both keys: the Alt+Shift
        /// click that puts the item in that slot on the wishlist.
        /// </summary>
        private static readonly string[] WishWood = { "!hold LeftAlt", "!hold LeftShift", "!click 0 0", "!release LeftAlt", "!release LeftShift" };

        [Fact]
        public void DedicatedServerRelaysAWishlistToTheOtherClientAndWithdrawsItWhenItsOwnerLeaves()
        {
            // An unused port, so the processes below can listen on it without clashing.
            int port = GameProcess.FreePort();
            using GameProcess server = new GameProcess("--server " + port);
            using GameProcess a = new GameProcess("--connect " + port + " --name A");
            using GameProcess b = new GameProcess("--connect " + port + " --name B");
            // Searching from output index 0 also finds a welcome printed before the wait began.
            a.WaitFor(WelcomeLine, 0);
            b.WaitFor(WelcomeLine, 0);

            a.Send(WishWood);
            a.WaitFor("Wood x20 added to your wishlist.", 0);
            // B sees A's wish in the tooltip of its own slot (0,0) once the server has relayed A's
            // list.
            Assert.Contains("Wanted by A<", b.Until("!tooltip 0 0", o => o.Contains("Wanted by A")));

            // Output before this point is skipped, so the wait below matches the screen printed by
            // these commands and not an earlier one.
            int from = b.Count;
            b.Send("iff-wishlist", "!button Other players", "!screen");
            string screen = b.WaitFor("{Wood}  \"Wood\"", from);
            // The wood slot carries the wish icon, and the other-players tab lists A with one
            // entry.
            Assert.Contains("(0,0) Wood x20 q1  marks: IFF_WishIcon", screen);
            Assert.Contains("\"A (1)\"", screen);

            // When A quits, the server withdraws A's list and B's tooltip loses the line.
            a.Quit();
            Assert.DoesNotContain("Wanted by", b.Until("!tooltip 0 0", o => !o.Contains("Wanted by")));
            b.Quit();
            server.Quit();
        }

        [Fact]
        public void ListenHostSeesItsClientsWishAndTheClientSeesTheHosts()
        {
            int port = GameProcess.FreePort();
            using GameProcess host = new GameProcess("--host " + port + " --name H");
            using GameProcess client = new GameProcess("--connect " + port + " --name C");
            client.WaitFor(WelcomeLine, 0);
            host.WaitFor(WelcomeLine, 0);

            client.Send(WishWood);
            // The host wishes the item in slot (1,0) instead, so each side checks the other's wish
            // on a different slot.
            host.Send(WishWood.Select(l => l.Replace("!click 0 0", "!click 1 0")).ToArray());
            Assert.Contains("Wanted by C<", host.Until("!tooltip 0 0", o => o.Contains("Wanted by C")));
            Assert.Contains("Wanted by H<", client.Until("!tooltip 1 0", o => o.Contains("Wanted by H")));
            client.Quit();
            host.Quit();
        }

        [Fact]
        public void ServerIgnoresAnotherProtocolAndRelaysAtMostEveryTwoSecondsCappedUntilSharingIsOff()
        {
            // Saved so that finally restores the cap; sharing is switched back on there as well.
            int max = LootConfig.MaxWishlistEntries.Value;
            // This process's world is restarted as a listen host on a fresh port so that a raw
            // peer can connect to it.
            GameHost.Quit();
            int port = GameProcess.FreePort();
            GameHost.Start(DataDir, Character, ZNet.Mode.ListenHost, port);
            try
            {
                using RawPeer raw = new RawPeer(port);
                Frames(5);
                // Earlier log lines are skipped, so only the server's reaction to the hellos below
                // is counted.
                int logged = BepInEx.Logging.ManualLogSource.Lines.Count;
                // Two hellos that announce protocol 2 and another version produce exactly one
                // error line between them, and no Welcome is sent back.
                for (int i = 0; i < 2; i++) raw.Mod("Hello", 2, p => { p.Write("9.0.0"); p.Write(raw.Pid); p.Write(true); });
                Frames(5);
                Assert.Single(BepInEx.Logging.ManualLogSource.Lines.Skip(logged), l => l.StartsWith("[Error") && l.Contains("speaks loot protocol 2"));
                Assert.Empty(raw.Received("Welcome"));

                // A hello in the expected format gets a Welcome whose first string is the mod
                // version, and the peer then appears among the connected players with id 777.
                raw.Hello(raw.Pid);
                Frames(5);
                ZPackage welcome = Assert.Single(raw.Received("Welcome"));
                Assert.Equal("1.0.0", welcome.ReadString());
                Assert.Contains("\"player\":\"777\"", API.GetConnectedPlayersJson());

                // The host's own roster shows what the server relays (it ticks every 0.5 s): capped at one entry, a second put waits 2 s.
                LootConfig.MaxWishlistEntries.Value = 1;
                // With the cap at 1, only Wood, the first prefab of this put, reaches the host's
                // roster; Stone is left out.
                raw.Put(1, "Wood", "Stone");
                Frames(8);
                Assert.Contains("Wood", API.GetPlayerWishlistJson(raw.Pid));
                Assert.DoesNotContain("Stone", API.GetPlayerWishlistJson(raw.Pid));
                // A second put soon after is held back: 12 frames later the roster still shows
                // Wood, and Resin appears only after 18 more.
                raw.Put(2, "Resin");
                Frames(12);
                Assert.Contains("Wood", API.GetPlayerWishlistJson(raw.Pid));
                Frames(18);
                Assert.Contains("Resin", API.GetPlayerWishlistJson(raw.Pid));

                // Turning sharing off clears the peer's list on the host and sends the peer a
                // WishlistOf for its own id with an empty string, a count of 0 and an empty byte
                // array.
                LootConfig.EnableWishlistSharing.Value = false;
                Frames(8);
                Assert.Equal("[]", API.GetPlayerWishlistJson(raw.Pid));
                Assert.Contains(raw.Received("WishlistOf"), p => p.ReadLong() == raw.Pid && p.ReadString() == "" && p.ReadInt() == 0 && p.ReadByteArray().Length == 0);
            }
            finally
            {
                LootConfig.MaxWishlistEntries.Value = max;
                LootConfig.EnableWishlistSharing.Value = true;
            }
        }
    }
}
