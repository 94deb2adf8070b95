using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ItemFavoriteFramework.Tests
{
    /// <summary>
    /// The server link and wishlist sharing (jobs 21, 22, 28): across real game processes of the example, and the server's
    /// rules in this process against a raw peer that speaks the wire format.
    /// </summary>
    public class ServerLinkTests : WorldTest
    {
        private const string WelcomeLine = "The server runs ItemFavoriteFramework 1.0.0: loot rolls off, wishlist sharing on.";
        private const string Prefix = "BralaDex.ItemFavoriteFramework.";


        private static readonly string[] WishWood = { "!hold LeftAlt", "!hold LeftShift", "!click 0 0", "!release LeftAlt", "!release LeftShift" };

        [Fact]
        public void DedicatedServerRelaysAWishlistToTheOtherClientAndWithdrawsItWhenItsOwnerLeaves()
        {
            int port = GameProcess.FreePort();
            using GameProcess server = new GameProcess("--server " + port);
            using GameProcess a = new GameProcess("--connect " + port + " --name A");
            using GameProcess b = new GameProcess("--connect " + port + " --name B");
            a.WaitFor(WelcomeLine, 0);
            b.WaitFor(WelcomeLine, 0);

            a.Send(WishWood);
            a.WaitFor("Wood x20 added to your wishlist.", 0);
            Assert.Contains("Wanted by A<", b.Until("!tooltip 0 0", o => o.Contains("Wanted by A")));

            int from = b.Count;
            b.Send("iff-wishlist", "!button Other players", "!screen");
            string screen = b.WaitFor("{Wood}  \"Wood\"", from);
            Assert.Contains("(0,0) Wood x20 q1  marks: IFF_WishIcon", screen);
            Assert.Contains("\"A (1)\"", screen);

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
            host.Send(WishWood.Select(l => l.Replace("!click 0 0", "!click 1 0")).ToArray());
            Assert.Contains("Wanted by C<", host.Until("!tooltip 0 0", o => o.Contains("Wanted by C")));
            Assert.Contains("Wanted by H<", client.Until("!tooltip 1 0", o => o.Contains("Wanted by H")));
            client.Quit();
            host.Quit();
        }

        /// <summary>A client written by hand in this process: frames of (method, arguments package holding one package), one
        /// character ZDO, the mod's messages.</summary>
        private sealed class RawPeer : IDisposable
        {
            private readonly TcpClient tcp = new TcpClient { NoDelay = true };
            private readonly List<byte> inbox = new List<byte>();
            internal readonly long Uid = 5000000 + Environment.TickCount % 1000000, Pid = 777;

            internal RawPeer(int port)
            {
                tcp.Connect(IPAddress.Loopback, port);
                ZDOID character = new ZDOID(Uid, 1);
                Send("PeerInfo", Package(p => { p.Write(Uid); p.Write("Raw"); p.Write(0L); p.Write(character); }));
                Send("ZDOData", Package(p =>
                {
                    p.Write(1); p.Write(character); p.Write(Uid); p.Write(0); p.Write(UnityEngine.Vector3.zero);
                    p.Write(1); p.Write(ZDOVars.s_playerID); p.Write(Pid);
                    p.Write(0); p.Write(0);
                    p.Write(1); p.Write(ZDOVars.s_playerName); p.Write("Raw");
                    p.Write(0); p.Write(0);
                }));
            }

            internal static ZPackage Package(Action<ZPackage> write) { ZPackage p = new ZPackage(); write(p); return p; }

            internal void Send(string method, ZPackage args)
            {
                ZPackage frame = Package(p => { p.Write(method); p.Write(Package(a => a.Write(args))); });
                byte[] body = frame.GetArray();
                tcp.GetStream().Write(BitConverter.GetBytes(body.Length).Concat(body).ToArray());
                Thread.Sleep(20);
            }

            internal void Mod(string name, byte protocol, Action<ZPackage> write) =>
                Send(Prefix + name, Package(p => { p.Write(protocol); write(p); }));

            internal void Put(int revision, params string[] prefabs)
            {
                WishlistData data = new WishlistData { Revision = revision };
                foreach (string prefab in prefabs) data.Entries.Add(new WishlistEntry { Id = data.Entries.Count + 1, Prefab = prefab });
                Mod("WishlistPut", 1, p => { p.Write(true); p.Write(revision); p.Write(data.ToBytes()); });
            }

            /// <summary>The mod's messages of that name received so far (their arguments after the protocol byte).</summary>
            internal List<ZPackage> Received(string name)
            {
                Thread.Sleep(20);
                byte[] buffer = new byte[65536];
                while (tcp.Available > 0) inbox.AddRange(buffer.Take(tcp.GetStream().Read(buffer, 0, buffer.Length)));
                byte[] all = inbox.ToArray();
                List<ZPackage> found = new List<ZPackage>();
                for (int pos = 0, length; pos + 4 <= all.Length && pos + 4 + (length = BitConverter.ToInt32(all, pos)) <= all.Length; pos += 4 + length)
                {
                    ZPackage frame = new ZPackage(all.Skip(pos + 4).Take(length).ToArray());
                    if (frame.ReadString() != Prefix + name) continue;
                    ZPackage args = frame.ReadPackage().ReadPackage();
                    args.ReadByte();
                    found.Add(args);
                }
                return found;
            }

            public void Dispose() => tcp.Dispose();
        }

        [Fact]
        public void ServerIgnoresAnotherProtocolAndRelaysAtMostEveryTwoSecondsCappedUntilSharingIsOff()
        {
            int max = LootConfig.MaxWishlistEntries.Value;
            GameHost.Quit();
            int port = GameProcess.FreePort();
            GameHost.Start(DataDir, Character, ZNet.Mode.ListenHost, port);
            try
            {
                using RawPeer raw = new RawPeer(port);
                Frames(5);
                int logged = BepInEx.Logging.ManualLogSource.Lines.Count;
                for (int i = 0; i < 2; i++) raw.Mod("Hello", 2, p => { p.Write("9.0.0"); p.Write(raw.Pid); p.Write(true); });
                Frames(5);
                Assert.Single(BepInEx.Logging.ManualLogSource.Lines.Skip(logged), l => l.StartsWith("[Error") && l.Contains("speaks loot protocol 2"));
                Assert.Empty(raw.Received("Welcome"));

                raw.Mod("Hello", 1, p => { p.Write("1.0.0"); p.Write(raw.Pid); p.Write(true); });
                Frames(5);
                ZPackage welcome = Assert.Single(raw.Received("Welcome"));
                Assert.Equal("1.0.0", welcome.ReadString());
                Assert.Contains("\"player\":\"777\"", API.GetConnectedPlayersJson());

                // The host's own roster shows what the server relays (it ticks every 0.5 s): capped at one entry, a second put waits 2 s.
                LootConfig.MaxWishlistEntries.Value = 1;
                raw.Put(1, "Wood", "Stone");
                Frames(8);
                Assert.Contains("Wood", API.GetPlayerWishlistJson(raw.Pid));
                Assert.DoesNotContain("Stone", API.GetPlayerWishlistJson(raw.Pid));
                raw.Put(2, "Resin");
                Frames(12);
                Assert.Contains("Wood", API.GetPlayerWishlistJson(raw.Pid));
                Frames(18);
                Assert.Contains("Resin", API.GetPlayerWishlistJson(raw.Pid));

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
