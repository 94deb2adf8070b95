/*
 * Runs loot rolls on the server, keeping one entry per drop in a table keyed by the drop's ZDOID.
 * A request comes in through OnStart, or through Begin directly for the server's own request. It
 * passes Check and then waits in Validating. Advance retries on every Tick until the drop's ZDO
 * carries the matching RollStamp nonce and item bytes, and StartRolling then prompts the members.
 * OnVote and OnPeerLeft record votes until every member has voted or the deadline passes. Finish
 * then resolves the outcome and moves the roll to Reserved or Free. Tick ends reservations and
 * drops Free records once their grace runs out, and OnZdoDestroyed removes the entry of a drop
 * that disappears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ItemFavoriteFramework
{
    /// <summary>
    /// Server side of loot rolls: it checks roll requests against the drop's
    /// ZDO stamp, collects the votes, resolves the outcome and broadcasts the
    /// resulting locks.
    /// </summary>
    internal static class RollServer
    {
        // A client has this long to prove its nonce against the live ZDO.
        private const float ValidateSeconds = 5f;
        // Decoded item bytes bigger than this are refused.
        private const int MaxItemBytes = 32 * 1024;
        // Option-bag sanity caps.
        private const int MaxOptionsLength = 1024;
        /// <summary>
        /// Cap on label, group id and source after CleanText.
        /// </summary>
        private const int MaxTextLength = 64;
        // One player may own at most this many rolls in flight, on top of the
        // token bucket below.
        private const int MaxActivePerRequester = 30;
        // An owner who did not create the drop may request it only within
        // this many seconds of its spawn.
        private const float RequesterSpawnWindow = 30f;
        // Response sentinel for "not yet, keep waiting".
        private const string Wait = "";

        /// <summary>
        /// One entry per drop. A Free record stays for a grace period so lock queries and snapshots
        /// still report the drop as free, and a new request may replace it.
        /// </summary>
        private static readonly Dictionary<ZDOID, ServerRoll> rolls = new Dictionary<ZDOID, ServerRoll>();
        /// <summary>
        /// Provides the dice for RollResolver through a random.Next wrapper in Finish.
        /// </summary>
        private static readonly System.Random random = new System.Random();
        /// <summary>
        /// Remembers which ZDOMan already has the destroy handler, so a new ZDOMan instance is
        /// hooked again.
        /// </summary>
        private static ZDOMan hookedZdoMan;

        internal static IEnumerable<ServerRoll> All { get { return rolls.Values; } }
        /// <summary>
        /// Unscaled real time, so a game time scale does not stretch deadlines.
        /// </summary>
        private static float Now { get { return Time.realtimeSinceStartup; } }

        // --- intake -------------------------------------------------------

        internal static void OnStart(ServerPeer from, ZPackage pkg)
        {
            // This read order is the wire format, so a sender must write the fields in the same
            // order.
            int requestNo = pkg.ReadInt();
            ZDOID drop = pkg.ReadZDOID();
            long nonce = pkg.ReadLong();
            int count = pkg.ReadInt();
            // A count outside 0 to 256 is refused before any id is read, so a corrupt count never
            // drives the loop.
            if (count < 0 || count > 256)
            {
                Ack(from, requestNo, drop, nonce, false, "badRequest");
                return;
            }
            List<long> memberIds = new List<long>();
            for (int i = 0; i < count; i++)
            {
                long id = pkg.ReadLong();
                // Zero ids and repeated ids are dropped. For example, 5, 0, 5, 7 becomes 5, 7.
                if (id != 0L && !memberIds.Contains(id)) memberIds.Add(id);
            }
            string optionsJson = pkg.ReadString();

            ServerRoll ignored;
            // Begin sends the acknowledgement itself on refusal, so the return value is not needed
            // here.
            Begin(from, requestNo, drop, nonce, memberIds, optionsJson, out ignored);
        }

        /// <summary>
        /// Validates a roll request and, when it passes, enters validation.
        /// `from` is null for the server's own submission. Returns null on
        /// acceptance, otherwise the reason the request was refused.
        /// </summary>
        internal static string Begin(ServerPeer from, int requestNo, ZDOID drop, long nonce,
            List<long> memberIds, string optionsJson, out ServerRoll roll)
        {
            roll = null;

            IDictionary<string, object> opts;
            string refused = Check(from, drop, nonce, memberIds, optionsJson, out opts);
            if (refused != null)
            {
                // alreadyRolling passes false so the refusal does not put a Free lock over the
                // roll that is still running.
                Refuse(from, requestNo, drop, nonce, refused, refused != "alreadyRolling");
                return refused;
            }

            // The requested times are clamped by configuration. With RollSeconds 30, a request of
            // 60 gives 30 and a request of 2 gives 5. With ReserveMinutes 2, a request of 500
            // gives 120, and a missing value defaults to the maximum.
            roll = new ServerRoll
            {
                RollId = RollIds.Format(drop, nonce),
                Drop = drop,
                Nonce = nonce,
                Requester = from,
                RequestNo = requestNo,
                RollSeconds = Mathf.Clamp(Json.GetFloat(opts, "rollSeconds", LootConfig.RollSeconds.Value), 5f, LootConfig.RollSeconds.Value),
                ReserveSeconds = Mathf.Clamp(Json.GetFloat(opts, "reserveSeconds", LootConfig.ReserveMinutes.Value * 60f), 0f, LootConfig.ReserveMinutes.Value * 60f),
                Label = CleanText(Json.GetString(opts, "label", "")),
                GroupId = CleanText(Json.GetString(opts, "groupId", "")),
                Source = CleanText(Json.GetString(opts, "source", "")),
                Phase = ServerRollPhase.Validating,
                Deadline = Now + ValidateSeconds,
            };

            // Admits members in request order up to the cap. With a cap of 2 and three eligible
            // ids A, B, C, Members is A, B and NotEligible is C.
            int cap = Mathf.Max(1, LootConfig.MaxRollMembers.Value);
            foreach (long pid in memberIds)
            {
                ServerPeer p = ServerSession.FindByPid(pid);
                if (p != null && p.HasIff && roll.Members.Count < cap) roll.Members.Add(pid);
                else roll.NotEligible.Add(pid);
            }
            // A request where nobody can vote is refused with a Free broadcast, just like a failed
            // validation.
            if (roll.Members.Count == 0)
            {
                Refuse(from, requestNo, drop, nonce, "noEligibleMembers", true);
                roll = null;
                return "noEligibleMembers";
            }

            // Check already rejected any non-Free entry for this drop, so this replaces at most a
            // Free record.
            rolls[drop] = roll;
            // When the stamp and item bytes are already present, the roll reaches Rolling inside
            // this call.
            Advance(roll); // the drop may already be sitting here, stamped
            return null;
        }

        private static string Check(ServerPeer from, ZDOID drop, long nonce, List<long> memberIds,
            string optionsJson, out IDictionary<string, object> options)
        {
            options = null;
            // An empty drop id or a zero nonce is refused before the table is consulted.
            if (drop.IsNone() || nonce == 0L) return "badRequest";

            ServerRoll existing;
            // Free records do not block a new roll on the same drop.
            if (rolls.TryGetValue(drop, out existing) && existing.Phase != ServerRollPhase.Free)
                return "alreadyRolling";

            if (!LootConfig.EnableLootRolls.Value) return "disabled";

            // The requester may be the server itself, which has no peer and
            // therefore no budget.
            if (from != null)
            {
                // The token is taken only after verification. A request refused later, by
                // serverBusy or bad options, has still spent its token.
                if (!from.HasIff || !from.Verified) return "notVerified";
                if (!TakeToken(from)) return "rateLimited";

                // Counts this peer's non-Free rolls. With 30 already active, the next request is
                // refused.
                int mine = 0;
                foreach (ServerRoll r in rolls.Values)
                {
                    if (r.Requester == from && r.Phase != ServerRollPhase.Free) mine++;
                }
                if (mine >= MaxActivePerRequester) return "tooManyActive";
            }

            // These are checked for everyone, the host included.
            int activeRolls = 0;
            foreach (ServerRoll r in rolls.Values)
            {
                if (r.Phase != ServerRollPhase.Free) activeRolls++;
            }
            // Counts every requester's non-Free rolls, the server's own included.
            if (activeRolls >= LootConfig.MaxActiveRolls.Value) return "serverBusy";

            if (memberIds == null || memberIds.Count == 0) return "noMembers";

            optionsJson = optionsJson ?? "";
            // The length is checked before parsing, so the parser never sees more than 1024
            // characters.
            if (optionsJson.Length > MaxOptionsLength) return "badOptions";
            // Blank options skip parsing and leave options null.
            if (optionsJson.Trim().Length > 0)
            {
                options = Json.ParseObject(optionsJson);
                if (options == null) return "badOptions";
            }
            return null;
        }

        // Token bucket: burst of half a minute's quota, refilled at the
        // configured per-minute rate.
        private static bool TakeToken(ServerPeer peer)
        {
            // With 20 per minute, capacity is max(5, 10) = 10, and after a burst one token returns
            // every 3 seconds. With 4 per minute, capacity is 5 and refills one every 15 seconds.
            float perMinute = Mathf.Max(1, LootConfig.RollStartsPerMinutePerPlayer.Value);
            float capacity = Mathf.Max(5f, perMinute / 2f);
            float now = Now;
            // A negative balance is treated as uninitialised, so a peer's first request starts
            // with a full bucket.
            if (peer.Tokens < 0f)
            {
                peer.Tokens = capacity;
            }
            else
            {
                // Refills by elapsed seconds times perMinute / 60, never above capacity.
                peer.Tokens = Mathf.Min(capacity, peer.Tokens + (now - peer.TokensAt) * perMinute / 60f);
            }
            // The timestamp is updated even when the request is refused, so the same interval is
            // never credited twice.
            peer.TokensAt = now;
            if (peer.Tokens < 1f) return false;
            peer.Tokens -= 1f;
            return true;
        }

        /// <summary>Strips markup and caps length: these strings are rendered on every client.</summary>
        private static string CleanText(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Removing angle brackets stops rich-text tags from forming, and newlines become
            // spaces so the text stays on one line.
            text = text.Replace("<", "").Replace(">", "").Replace("\n", " ");
            // Truncation runs after removal: 70 bracket-free characters are cut to the first 64.
            return text.Length <= MaxTextLength ? text : text.Substring(0, MaxTextLength);
        }

        // --- validation ----------------------------------------------------

        private static string Validate(ServerRoll roll)
        {
            // Returns null when the roll can start, Wait to retry on a later Tick, or any other
            // string as the refusal reason.
            ZDO zdo = ZDOMan.instance?.GetZDO(roll.Drop);
            if (zdo == null)
            {
                return Wait; // still settling, or still arriving
            }
            // A mismatch only waits here. Advance turns a mismatch that lasts past the deadline
            // into a failure.
            if (RollStamp.ReadNonce(zdo) != roll.Nonce)
            {
                return Wait; // stamp not arrived yet
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            // The prefab must carry an ItemDrop, and a ZDO flagged as a piece is refused even if
            // it does.
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null) return "notAnItem";
            if (zdo.GetBool(ZDOVars.s_piece, false)) return "notAnItem";

            // The requester must have created the drop, or own it while it is
            // still fresh.
            if (roll.Requester != null)
            {
                long uid = roll.Requester.Uid;
                // A drop whose id carries the requester's uid counts as created by them. Otherwise
                // the requester must own the ZDO, and it must be under 30 seconds old.
                bool creator = roll.Drop.UserID == uid;
                bool owner = zdo.GetOwner() == uid && SpawnAgeSeconds(zdo) < RequesterSpawnWindow;
                if (!creator && !owner) return "notYourDrop";

                // 0 disables the distance check.
                float fence = LootConfig.MaxRequesterDistance.Value;
                // The distance check is skipped when the requester's position is unknown.
                if (fence > 0f && ServerSession.TryGetPosition(roll.Requester, out Vector3 at)
                    && Vector3.Distance(at, zdo.GetPosition()) > fence) return "tooFar";
            }

            byte[] bytes = zdo.GetByteArray(ZDOVars.s_itemData, null);
            // A byte array of 2 bytes or fewer is treated as not yet arrived rather than as empty.
            if (bytes == null || bytes.Length <= 2) return Wait; // bag not landed yet
            if (bytes.Length > MaxItemBytes) return "itemTooLarge";

            // Cached on the roll so results, notices and lock text still work after the ZDO is
            // gone.
            roll.PrefabHash = zdo.GetPrefab();
            roll.Prefab = prefab.name;
            roll.ItemBytes = bytes;
            roll.Position = zdo.GetPosition();
            return null;
        }

        /// <summary>Seconds since the drop was spawned, or a large number when unknown.</summary>
        private static double SpawnAgeSeconds(ZDO zdo)
        {
            long spawn = zdo.GetLong(ZDOVars.s_spawnTime, 0L);
            if (spawn <= 0L || ZNet.instance == null) return double.MaxValue;
            // Ticks are 100 ns, so 1e7 ticks are one second: 300,000,000 ticks is 30 s. A missing
            // spawn time gives MaxValue, which always fails the 30-second owner window.
            return (ZNet.instance.GetTime().Ticks - spawn) / 1e7;
        }

        // --- the clock -----------------------------------------------------

        private static void Advance(ServerRoll roll)
        {
            // Only Validating rolls move on. Both Begin and every Tick call this.
            if (roll.Phase != ServerRollPhase.Validating) return;

            string refused = Validate(roll);
            if (refused == null)
            {
                StartRolling(roll);
                return;
            }
            if (refused != Wait)
            {
                Fail(roll, refused);
                return;
            }
            // After 5 seconds of Wait, the roll fails. The reason only separates a missing ZDO
            // from any other kind of wait.
            if (Now >= roll.Deadline)
            {
                // The bag (or the drop) never materialised.
                Fail(roll, ZDOMan.instance?.GetZDO(roll.Drop) == null ? "dropNotFound" : "stampMismatch");
            }
        }

        private static void StartRolling(ServerRoll roll)
        {
            roll.Phase = ServerRollPhase.Rolling;
            // The voting time is counted from acceptance, not from the request.
            roll.Deadline = Now + roll.RollSeconds;

            Ack(roll.Requester, roll.RequestNo, roll.Drop, roll.Nonce, true, "");
            RollEvents.RaiseAccepted(roll.RollId, "server");
            BroadcastLock(roll);

            // The server's own roll sends requester pid 0.
            long requester = roll.Requester != null ? roll.Requester.Pid : 0L;
            // The prompt's field order is the wire format that members read.
            ZPackage pkg = IffNet.NewPackage();
            pkg.Write(roll.Drop);
            pkg.Write(roll.Nonce);
            pkg.Write(roll.PrefabHash);
            pkg.Write(roll.ItemBytes);
            pkg.Write(roll.Position);
            pkg.Write(roll.RollSeconds);
            pkg.Write(roll.Label);
            pkg.Write(roll.GroupId);
            pkg.Write(roll.Source);
            pkg.Write(requester);
            pkg.Write(roll.Members.Count);
            foreach (long pid in roll.Members) pkg.Write(pid);
            // Only members get the prompt, while BroadcastLock above reached every peer with the
            // mod.
            IffNet.ToPeers(MemberPeers(roll), IffNet.RollPrompt, pkg);
        }

        private static void Fail(ServerRoll roll, string reason)
        {
            Logger.LogDebug("Roll " + roll.RollId + " refused: " + reason + ".");
            // The entry is removed first, so Refuse finds no entry and installs a Free record for
            // this drop and nonce.
            rolls.Remove(roll.Drop);
            Refuse(roll.Requester, roll.RequestNo, roll.Drop, roll.Nonce, reason, true);
        }

        private static void Refuse(ServerPeer from, int requestNo, ZDOID drop, long nonce, string reason,
            bool broadcastFree)
        {
            Ack(from, requestNo, drop, nonce, false, reason);
            RollEvents.RaiseRefused(RollIds.Format(drop, nonce), reason, "server");
            // Malformed ids get no Free record and no broadcast.
            if (!broadcastFree || drop.IsNone() || nonce == 0L) return;

            // A Free record that outlives the start grace by one second.
            ServerRoll keyed = new ServerRoll
            {
                RollId = RollIds.Format(drop, nonce),
                Drop = drop,
                Nonce = nonce,
                Phase = ServerRollPhase.Free,
                Deadline = Now + ServerSession.StartGraceSeconds + 1f,
            };
            ServerRoll existing;
            // Replaces only when there is no entry, the entry is Free, or the entry is this same
            // roll. A different live roll on the drop is left untouched.
            if (!rolls.TryGetValue(drop, out existing) || existing.Phase == ServerRollPhase.Free || existing.Nonce == nonce)
            {
                rolls[drop] = keyed;
                BroadcastLock(keyed);
            }
        }

        private static void Ack(ServerPeer to, int requestNo, ZDOID drop, long nonce, bool accepted, string reason)
        {
            // This also skips requesters cleared by OnPeerLeft.
            if (to == null) return; // the server's own request resolved locally
            ZPackage pkg = IffNet.NewPackage();
            pkg.Write(requestNo);
            pkg.Write(drop);
            pkg.Write(nonce);
            pkg.Write(accepted);
            pkg.Write(reason ?? "");
            IffNet.ToPeer(to, IffNet.RollAck, pkg);
        }

        // --- voting --------------------------------------------------------

        internal static void OnVote(ServerPeer from, ZPackage pkg)
        {
            ZDOID drop = pkg.ReadZDOID();
            long nonce = pkg.ReadLong();
            byte choice = pkg.ReadByte();
            // Votes from unverified peers are dropped silently.
            if (!from.Verified) return;

            ServerRoll roll;
            // The nonce must match, so a vote meant for an earlier roll on the same drop is
            // dropped.
            if (!rolls.TryGetValue(drop, out roll) || roll.Nonce != nonce) return;
            if (roll.Phase != ServerRollPhase.Rolling) return;
            // One vote per member, and the first one counts. Later votes cannot change it.
            if (!roll.Members.Contains(from.Pid) || roll.Votes.ContainsKey(from.Pid)) return;
            // Only Pass (1), Greed (2) and Need (3) are accepted. None cannot be voted.
            if (choice < 1 || choice > 3) return;

            RecordVote(roll, from.Pid, (RollChoice)choice);
        }

        private static void RecordVote(ServerRoll roll, long pid, RollChoice choice)
        {
            roll.Votes[pid] = choice;

            ZPackage pkg = IffNet.NewPackage();
            pkg.Write(roll.Drop);
            pkg.Write(roll.Nonce);
            pkg.Write(pid);
            // Progress carries only who voted and the counts, not the choice.
            pkg.Write(roll.Votes.Count);
            pkg.Write(roll.Members.Count);
            IffNet.ToPeers(MemberPeers(roll), IffNet.RollProgress, pkg);
            RollEvents.RaiseVote(roll.RollId, pid, roll.Votes.Count, roll.Members.Count, "server");

            // When every member has voted, the roll finishes at once without waiting for the
            // deadline.
            if (roll.Votes.Count >= roll.Members.Count) Finish(roll);
        }

        private static void Finish(ServerRoll roll)
        {
            long winner;
            List<RollTally> tallies;
            roll.Outcome = RollResolver.Resolve(roll.Members, roll.Votes, (min, max) => random.Next(min, max), out winner, out tallies);
            roll.Tallies = tallies;
            roll.WinnerPid = winner;
            roll.WinnerName = winner != 0L ? NameOf(winner) : "";

            // A win with zero reserve time goes straight to Free, so anyone may pick the drop up.
            if (roll.Outcome == RollOutcome.Won && roll.ReserveSeconds > 0f)
            {
                roll.Phase = ServerRollPhase.Reserved;
                roll.Deadline = Now + roll.ReserveSeconds;
            }
            else
            {
                roll.Phase = ServerRollPhase.Free;
                roll.Deadline = Now + ServerSession.StartGraceSeconds + 1f;
            }

            // The result goes to the members AND the requester (who may have
            // left the circle).
            SendResult(roll);
            BroadcastLock(roll);
        }

        private static void SendResult(ServerRoll roll)
        {
            ZPackage pkg = IffNet.NewPackage();
            pkg.Write(roll.Drop);
            pkg.Write(roll.Nonce);
            pkg.Write((byte)roll.Outcome);
            pkg.Write(roll.WinnerPid);
            pkg.Write(roll.WinnerName ?? "");
            // Reserve seconds are sent only when the roll is Reserved, and 0 otherwise.
            pkg.Write(roll.Phase == ServerRollPhase.Reserved ? roll.ReserveSeconds : 0f);
            pkg.Write(roll.Prefab ?? "");
            pkg.Write(roll.Label ?? "");
            pkg.Write(roll.GroupId ?? "");
            pkg.Write(roll.Tallies.Count);
            foreach (RollTally t in roll.Tallies)
            {
                pkg.Write(t.Pid);
                pkg.Write(NameOf(t.Pid));
                pkg.Write((byte)t.Choice);
                pkg.Write(t.Roll);
                // Rerolls are capped at 255 to fit in one byte.
                pkg.Write((byte)Mathf.Min(255, t.Rerolls));
            }
            pkg.Write(roll.NotEligible.Count);
            foreach (long pid in roll.NotEligible) pkg.Write(pid);

            List<ServerPeer> recipients = MemberPeers(roll);
            // The requester is added once when not a member, provided they are still connected
            // with the mod.
            if (roll.Requester != null && roll.Requester.HasIff && !recipients.Contains(roll.Requester))
                recipients.Add(roll.Requester);
            IffNet.ToPeers(recipients, IffNet.RollResult, pkg);

            RollEvents.RaiseResult(roll.RollId, "server", roll.Outcome, roll.WinnerPid, roll.WinnerName,
                roll.Phase == ServerRollPhase.Reserved ? roll.ReserveSeconds : 0f,
                roll.Prefab, roll.Label, roll.GroupId, roll.Tallies, NameOf, roll.NotEligible);
        }

        private static string NameOf(long pid)
        {
            ServerPeer p = ServerSession.FindByPid(pid);
            // Falls back to the pid digits when the peer is gone or has no name.
            return p != null && !string.IsNullOrEmpty(p.Name) ? p.Name : pid.ToString();
        }

        private static List<ServerPeer> MemberPeers(ServerRoll roll)
        {
            List<ServerPeer> peers = new List<ServerPeer>();
            foreach (long pid in roll.Members)
            {
                ServerPeer p = ServerSession.FindByPid(pid);
                // Disconnected members and peers without the mod are skipped. An empty list lets
                // Tick end a roll nobody can vote in.
                if (p != null && p.HasIff) peers.Add(p);
            }
            return peers;
        }

        // --- per-frame work ------------------------------------------------

        /// <summary>Per-frame server work: deadlines, validation and cleanup.</summary>
        internal static void Tick(float now)
        {
            // Runs before the empty check, so the destroy handler is attached even while no roll
            // exists.
            HookZdoMan();
            if (rolls.Count == 0) return;

            // Iterates over a copy because Advance, through Fail, and the Free case remove
            // entries.
            List<ServerRoll> snapshot = new List<ServerRoll>(rolls.Values);
            foreach (ServerRoll roll in snapshot)
            {
                switch (roll.Phase)
                {
                    case ServerRollPhase.Validating:
                        Advance(roll);
                        break;
                    case ServerRollPhase.Rolling:
                        // Deadline passed, or no member is still connected.
                        if (now >= roll.Deadline || MemberPeers(roll).Count == 0) Finish(roll);
                        break;
                    case ServerRollPhase.Reserved:
                        if (now >= roll.Deadline)
                        {
                            // An expired reservation becomes a Free record with a grace period,
                            // and the release is broadcast.
                            roll.Phase = ServerRollPhase.Free;
                            roll.Deadline = now + ServerSession.StartGraceSeconds + 1f;
                            BroadcastLock(roll);
                        }
                        break;
                    case ServerRollPhase.Free:
                        // The Free record is dropped once its grace ends.
                        if (now >= roll.Deadline) rolls.Remove(roll.Drop);
                        break;
                }
            }
        }

        /// <summary>A voter who disconnects has passed; the outcome must stay decidable.</summary>
        internal static void OnPeerLeft(ServerPeer peer)
        {
            // Unverified peers never become members or requesters, so there is nothing to update.
            if (!peer.Verified) return;
            foreach (ServerRoll roll in new List<ServerRoll>(rolls.Values))
            {
                // A member who had not voted counts as Pass, and that vote can complete the roll.
                if (roll.Phase == ServerRollPhase.Rolling && roll.Members.Contains(peer.Pid) && !roll.Votes.ContainsKey(peer.Pid))
                    RecordVote(roll, peer.Pid, RollChoice.Pass);
                // Later acks and results then skip the departed requester.
                if (roll.Requester == peer) roll.Requester = null;
            }
        }

        // --- ZDO watchers --------------------------------------------------

        private static void HookZdoMan()
        {
            ZDOMan man = ZDOMan.instance;
            if (man == null || man == hookedZdoMan) return;
            hookedZdoMan = man;
            // Unsubscribe first so the handler is never added twice.
            man.m_onZDODestroyed -= OnZdoDestroyed;
            // Attaches the handler on the new ZDOMan, after the line above removed any earlier
            // copy.
            man.m_onZDODestroyed += OnZdoDestroyed;
        }

        private static void OnZdoDestroyed(ZDO zdo)
        {
            ServerRoll roll;
            if (zdo == null || !rolls.TryGetValue(zdo.m_uid, out roll)) return;

            // The ZDO's owner at the moment of destruction is taken to be whoever picked the drop
            // up.
            ServerPeer taker = ServerSession.FindByUid(zdo.GetOwner());
            switch (roll.Phase)
            {
                case ServerRollPhase.Validating:
                    // A drop lost during validation is refused without any Free broadcast.
                    Ack(roll.Requester, roll.RequestNo, roll.Drop, roll.Nonce, false, "dropGone");
                    RollEvents.RaiseRefused(roll.RollId, "dropGone", "server");
                    break;
                case ServerRollPhase.Rolling:
                    // Cancels the roll and builds tallies in member order, with None for anyone
                    // who had not voted.
                    roll.Outcome = RollOutcome.Cancelled;
                    roll.Tallies = new List<RollTally>();
                    foreach (long pid in roll.Members)
                    {
                        RollChoice c;
                        roll.Tallies.Add(new RollTally { Pid = pid, Choice = roll.Votes.TryGetValue(pid, out c) ? c : RollChoice.None });
                    }
                    roll.Phase = ServerRollPhase.Free;
                    // Sends the cancelled result, but only if item bytes were captured during
                    // validation.
                    if (roll.ItemBytes != null) SendResult(roll);
                    Announce(roll, taker, "rolling");
                    break;
                case ServerRollPhase.Reserved:
                    // A pickup by the winner is not announced. Any other taker, or an unknown one,
                    // is.
                    if (taker == null || taker.Pid != roll.WinnerPid) Announce(roll, taker, "reserved");
                    break;
            }
            // The entry is removed in every phase, Free included.
            rolls.Remove(zdo.m_uid);
        }

        private static void Announce(ServerRoll roll, ServerPeer taker, string phase)
        {
            string who = taker != null ? taker.Name : "someone";
            Logger.LogWarning(who + " took " + roll.Prefab + " while it was " + phase
                + " (roll " + roll.RollId + ", winner " + roll.WinnerName + ").");
            // The warning is always logged, but the notice goes to members only when announcements
            // are enabled.
            if (!LootConfig.AnnounceLockedPickups.Value) return;
            if (taker != null && taker.Pid == roll.WinnerPid) return; // the winner's own take

            ZPackage pkg = IffNet.NewPackage();
            pkg.Write(roll.Prefab ?? "");
            pkg.Write(roll.Label ?? "");
            pkg.Write(who);
            pkg.Write(roll.WinnerName ?? "");
            IffNet.ToPeers(MemberPeers(roll), IffNet.RollNotice, pkg);
        }

        // --- lock state ----------------------------------------------------

        /// <summary>Authoritative phase for a drop's stamp.</summary>
        internal static bool TryGetLock(ZDOID drop, long nonce, out LockPhase phase, out long winner)
        {
            phase = LockPhase.Free;
            winner = 0L;
            ServerRoll roll;
            // Returns false when the drop is unknown or the nonce belongs to another roll, and the
            // outputs stay Free and 0.
            if (!rolls.TryGetValue(drop, out roll) || roll.Nonce != nonce) return false;
            phase = PhaseOf(roll);
            winner = roll.WinnerPid;
            return true;
        }

        private static LockPhase PhaseOf(ServerRoll roll)
        {
            switch (roll.Phase)
            {
                // Validating is reported as Rolling.
                case ServerRollPhase.Validating:
                case ServerRollPhase.Rolling:
                    return LockPhase.Rolling;
                case ServerRollPhase.Reserved:
                    // A reservation past its deadline already reads as Free, even before Tick
                    // moves it.
                    return Now < roll.Deadline ? LockPhase.Reserved : LockPhase.Free;
                default:
                    return LockPhase.Free;
            }
        }

        private static float SecondsLeft(ServerRoll roll)
        {
            switch (roll.Phase)
            {
                case ServerRollPhase.Validating:
                    // Remaining validation time plus the full roll time. With 3 s left to validate
                    // and RollSeconds 30, this gives 33.
                    return Mathf.Max(0f, roll.Deadline - Now) + roll.RollSeconds;
                case ServerRollPhase.Rolling:
                case ServerRollPhase.Reserved:
                    return Mathf.Max(0f, roll.Deadline - Now);
                default:
                    return 0f;
            }
        }

        private static void WriteLock(ZPackage pkg, ServerRoll roll)
        {
            pkg.Write(roll.Drop);
            pkg.Write(roll.Nonce);
            pkg.Write((byte)PhaseOf(roll));
            pkg.Write(roll.WinnerPid);
            pkg.Write(roll.WinnerName ?? "");
            pkg.Write(SecondsLeft(roll));
            pkg.Write(roll.Label ?? "");
        }

        private static void BroadcastLock(ServerRoll roll)
        {
            ZPackage pkg = IffNet.NewPackage();
            pkg.Write(false); // not a snapshot
            // A single lock entry follows.
            pkg.Write(1);
            WriteLock(pkg, roll);
            // Sends to every peer with the mod, members or not.
            IffNet.ToPeers(new List<ServerPeer>(ServerSession.IffPeers), IffNet.Locks, pkg);
            RollEvents.RaiseLock(roll.Drop, roll.Nonce, PhaseOf(roll), roll.WinnerPid, SecondsLeft(roll), "server");
        }

        /// <summary>A (re)connecting peer gets the whole table once.</summary>
        internal static void SendSnapshotTo(ServerPeer peer)
        {
            ZPackage pkg = IffNet.NewPackage();
            // Marks the packet as a full table, which includes Free records.
            pkg.Write(true);
            pkg.Write(rolls.Count);
            foreach (ServerRoll roll in rolls.Values) WriteLock(pkg, roll);
            IffNet.ToPeer(peer, IffNet.Locks, pkg);
        }

        internal static void Reset()
        {
            rolls.Clear();
            // Clearing the hook makes the next Tick subscribe to whichever ZDOMan exists then.
            hookedZdoMan = null;
        }
    }

    /// <summary>
    /// Format helpers for roll ids and the names of choices, outcomes and
    /// lock phases.
    /// </summary>
    internal static class RollIds
    {
        internal static string Format(ZDOID drop, long nonce)
        {
            // The user and id are in decimal and the nonce is in uppercase hex. Drop 123 with id
            // 45 and nonce 255 gives "123:45:FF".
            return drop.UserID.ToString(CultureInfo.InvariantCulture) + ":"
                + drop.ID.ToString(CultureInfo.InvariantCulture) + ":" + nonce.ToString("X", CultureInfo.InvariantCulture);
        }

        internal static bool TryParse(string rollId, out ZDOID drop, out long nonce)
        {
            drop = ZDOID.None;
            nonce = 0L;
            if (string.IsNullOrEmpty(rollId)) return false;
            string[] parts = rollId.Split(':');
            // The id needs exactly three parts, so an extra ':' anywhere makes parsing fail.
            if (parts.Length != 3) return false;
            long user;
            uint id;
            if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out user)) return false;
            if (!uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) return false;
            // The nonce is parsed as hex, matching how Format writes it.
            if (!long.TryParse(parts[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out nonce)) return false;
            drop = new ZDOID(user, id);
            return true;
        }

        internal static string ChoiceName(RollChoice choice)
        {
            switch (choice)
            {
                case RollChoice.Need: return "need";
                case RollChoice.Greed: return "greed";
                case RollChoice.Pass: return "pass";
                default: return "none";
            }
        }

        internal static string OutcomeName(RollOutcome outcome)
        {
            switch (outcome)
            {
                case RollOutcome.Won: return "won";
                case RollOutcome.AllPassed: return "allPassed";
                default: return "cancelled";
            }
        }

        internal static string PhaseName(LockPhase phase)
        {
            switch (phase)
            {
                case LockPhase.Rolling: return "rolling";
                case LockPhase.Reserved: return "reserved";
                default: return "free";
            }
        }
    }

    /// <summary>
    /// The server's proof on a drop's ZDO: a per-roll nonce and a server-time
    /// stamp.
    /// </summary>
    internal static class RollStamp
    {
        /// <summary>
        /// Hashed with Valheim's stable hash, so server and clients use the same keys.
        /// </summary>
        internal static readonly int NonceKey = "IFF.roll.n".GetStableHashCode();
        internal static readonly int TimeKey = "IFF.roll.t".GetStableHashCode();

        private static readonly System.Random random = new System.Random();

        internal static long ReadNonce(ZDO zdo)
        {
            return zdo == null ? 0L : zdo.GetLong(NonceKey, 0L);
        }

        internal static long ReadTime(ZDO zdo)
        {
            return zdo == null ? 0L : zdo.GetLong(TimeKey, 0L);
        }

        /// <summary>A non-zero positive nonce.</summary>
        internal static long NewNonce()
        {
            byte[] b = new byte[8];
            long n = 0L;
            while (n == 0L)
            {
                random.NextBytes(b);
                // Clearing the sign bit makes the nonce non-negative, and the loop retries a zero
                // result.
                n = BitConverter.ToInt64(b, 0) & long.MaxValue;
            }
            return n;
        }

        /// <summary>
        /// Stamps the ZDO with the given nonce and the server clock.
        /// </summary>
        internal static void Write(ZDO zdo, long nonce)
        {
            zdo.Set(NonceKey, nonce);
            // Requires ZNet.instance. The time is stored in ticks, as AgeSeconds reads it.
            zdo.Set(TimeKey, ZNet.instance.GetTime().Ticks);
        }

        /// <summary>Seconds since the server stamped this drop, or MaxValue.</summary>
        internal static double AgeSeconds(ZDO zdo)
        {
            long t = ReadTime(zdo);
            if (t <= 0L || ZNet.instance == null) return double.MaxValue;
            // The same tick-to-seconds step as SpawnAgeSeconds. A missing stamp gives MaxValue.
            return (ZNet.instance.GetTime().Ticks - t) / 1e7;
        }
    }
}
