/*
 * Hand-built test peer that talks to the game's TCP transport directly, framing each message as a
 * 4-byte length in BitConverter order followed by a ZPackage of method name and doubly wrapped
 * arguments. The port constructor connects, then sends a PeerInfo and a ZDOData describing one
 * character; the other constructor only wraps an accepted socket. Mod prefixes the name and puts a
 * protocol byte first, which Received strips again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ItemFavoriteFramework.Tests
{
    /// <summary>A peer written by hand in this process: frames of (method, arguments package holding one package), the mod's
    /// messages. As a client it sends its handshake and one character ZDO; as a server it takes a connection it accepted.</summary>
    internal sealed class RawPeer : IDisposable
    {
        internal const string Prefix = "BralaDex.ItemFavoriteFramework.";
        /// <summary>
        /// Starting point varies with TickCount, and Interlocked.Increment gives each peer in this
        /// process its own Uid.
        /// </summary>
        private static long lastUid = 5000000 + Environment.TickCount % 1000000;

        private readonly TcpClient tcp;
        private readonly List<byte> inbox = new List<byte>();
        internal readonly long Uid = Interlocked.Increment(ref lastUid), Pid;

        internal RawPeer(int port, long pid = 777)
        {
            tcp = new TcpClient { NoDelay = true };
            tcp.Connect(IPAddress.Loopback, port);
            Pid = pid;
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

        internal RawPeer(TcpClient accepted) { tcp = accepted; }

        internal static ZPackage Package(Action<ZPackage> write) { ZPackage p = new ZPackage(); write(p); return p; }

        internal void Send(string method, ZPackage args)
        {
            // The arguments package goes inside another package, so Received unwraps two levels
            // before reading them.
            ZPackage frame = Package(p => { p.Write(method); p.Write(Package(a => a.Write(args))); });
            byte[] body = frame.GetArray();
            // Length prefix and body are joined and written in a single call.
            tcp.GetStream().Write(BitConverter.GetBytes(body.Length).Concat(body).ToArray());
            Thread.Sleep(20);
        }

        internal void Mod(string name, byte protocol, Action<ZPackage> write) =>
            Send(Prefix + name, Package(p => { p.Write(protocol); write(p); }));

        internal void Hello(long claimedPid) => Mod("Hello", 1, p => { p.Write("1.0.0"); p.Write(claimedPid); p.Write(true); });

        internal void Put(int revision, params string[] prefabs)
        {
            WishlistData data = new WishlistData { Revision = revision };
            // Entry Ids run 1, 2, 3… in the order the prefabs are given.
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
            // Parsing restarts at byte 0 each call because inbox is never trimmed, so earlier
            // messages come back again; it stops at the first incomplete frame, e.g. 10 buffered
            // bytes with a length of 8 need 12, so that frame waits.
            for (int pos = 0, length; pos + 4 <= all.Length && pos + 4 + (length = BitConverter.ToInt32(all, pos)) <= all.Length; pos += 4 + length)
            {
                ZPackage frame = new ZPackage(all.Skip(pos + 4).Take(length).ToArray());
                if (frame.ReadString() != Prefix + name) continue;
                ZPackage args = frame.ReadPackage().ReadPackage();
                // Drops the protocol byte that Mod writes first.
                args.ReadByte();
                found.Add(args);
            }
            return found;
        }

        public void Dispose() => tcp.Dispose();
    }
}
