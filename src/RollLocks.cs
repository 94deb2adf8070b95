/*
 * Keeps a client-side cache of pick-up locks on rolled drops, keyed by the drop's ZDOID. OnLocks
 * applies either a full snapshot or a partial update from a network package and stamps each entry
 * with a local expiry time. Resolve reads the roll nonce stamped on the drop's ZDO. On the server
 * it then checks RollServer's lock table, and elsewhere it checks this cache, turning the result
 * into a LockState for one player. Tick removes entries five seconds after they expire, and Reset
 * empties the cache.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Extensions;
using UnityEngine;

namespace ItemFavoriteFramework {
    /// <summary>
    /// Client mirror of the pick-up locks on rolled drops. Answers the cheap
    /// question: who, if anyone, may take this drop right now? An entry ages out
    /// by its lock's deadline.
    /// </summary>
    internal static class RollLocks {
        internal sealed class Entry {
            internal ZDOID Drop;
            internal long Nonce;
            internal LockPhase Phase;
            internal long WinnerPid;
            internal string WinnerName = "";
            /// <summary>
            /// Measured on the Time.realtimeSinceStartup clock, the same clock Resolve, SecondsLeft
            /// and Tick compare against.
            /// </summary>
            internal float ExpiresAt;
            internal string Label = "";
        }

        private static readonly Dictionary<ZDOID, Entry> entries = new Dictionary<ZDOID, Entry>();
        internal static IEnumerable<Entry> All => entries.Values;

        internal static long LocalPid => Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;

        /// <summary>
        /// Reads the package in a fixed order: the full flag, a count, then for each entry the
        /// drop, nonce, phase byte, winner id, winner name, lock seconds and label.
        /// </summary>
        internal static void OnLocks(ZPackage pkg) {
            float now = Time.realtimeSinceStartup;
            bool full = pkg.ReadBool();
            // A full snapshot replaces the whole cache, while a partial update only overwrites the
            // drops it names.
            if (full) entries.Clear();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++) {
                Entry e = new Entry {
                    Drop = pkg.ReadZDOID(),
                    Nonce = pkg.ReadLong(),
                    Phase = (LockPhase)pkg.ReadByte(),
                    WinnerPid = pkg.ReadLong(),
                    WinnerName = pkg.ReadString()
                };
                float lockSeconds = pkg.ReadSingle();
                // Non-finite durations are treated as zero so that ExpiresAt stays comparable.
                if (float.IsNaN(lockSeconds) || float.IsInfinity(lockSeconds)) lockSeconds = 0f;
                e.Label = pkg.ReadString();
                // A Free update for a different nonce is ignored while the cached lock on that
                // drop is still live and not Free, so it cannot clear another roll's lock.
                if (e.Phase == LockPhase.Free && entries.TryGetValue(e.Drop, out Entry current)
                    && current.Nonce != e.Nonce && current.Phase != LockPhase.Free && now <= current.ExpiresAt) {
                    continue;
                }
                switch (e.Phase) {
                    case LockPhase.Free:
                        // A Free entry lasts one second past the start grace period.
                        e.ExpiresAt = now + ClientSession.StartGraceSeconds + 1f;
                        break;
                    case LockPhase.Rolling:
                        // Rolling locks get 15 seconds beyond the announced time. Example: at now
                        // 100 with 30 seconds announced, the entry expires at 145.
                        e.ExpiresAt = now + lockSeconds + 15f;
                        break;
                    default:
                        e.ExpiresAt = now + lockSeconds;
                        break;
                }
                entries[e.Drop] = e;
                // The event reports the announced seconds, not the padded expiry.
                RollEvents.RaiseLock(e, lockSeconds, "client");
            }
        }

        internal static LockState Resolve(ItemDrop drop, long pid) {
            if (!drop) return LockState.Free;
            ZNetView nview = drop.m_nview;
            if (!nview || !nview.IsValid()) return LockState.Free;
            return Resolve(nview.GetZDO(), pid);
        }

        internal static LockState Resolve(ZDO zdo, long pid) {
            long nonce = RollStamp.ReadNonce(zdo);
            // A nonce of zero means the drop was never stamped for a roll.
            if (nonce == 0L) return LockState.Free;
            LockPhase phase;
            long winner;
            if (ZNet.instance != null && ZNet.instance.IsServer()) {
                if (!RollServer.TryGetLock(zdo.m_uid, nonce, out phase, out winner)) return Unknown(zdo, ServerSession.StartGraceSeconds);
            } else {
                // With no cached entry, or with one from a different roll, the answer depends on
                // how recently the drop was stamped.
                if (!entries.TryGetValue(zdo.m_uid, out Entry e) || e.Nonce != nonce) return Unknown(zdo, ClientSession.StartGraceSeconds);
                // An expired lock reads as Free here even though Tick keeps the entry for five
                // more seconds.
                if (e.Phase != LockPhase.Free && Time.realtimeSinceStartup > e.ExpiresAt) return LockState.Free;
                phase = e.Phase;
                winner = e.WinnerPid;
            }

            switch (phase) {
                case LockPhase.Rolling: return LockState.Rolling;
                case LockPhase.Reserved:
                    // The non-zero check stops a missing local player, whose id is zero, from
                    // matching an unset winner.
                    if (winner != 0L && winner == pid) return LockState.ReservedForMe;
                    return LockState.ReservedForOther;
                default: return LockState.Free;
            }
        }

        private static LockState Unknown(ZDO zdo, float grace) {
            // Example: with a 3 second grace, a drop stamped 1 second ago reads as Rolling, and
            // one stamped 4 seconds ago reads as Free.
            return RollStamp.AgeSeconds(zdo) < grace ? LockState.Rolling : LockState.Free;
        }

        internal static bool IsLockedFor(ItemDrop drop, long pid) {
            LockState state = Resolve(drop, pid);
            // Free and ReservedForMe both let this player take the drop.
            return state == LockState.Rolling || state == LockState.ReservedForOther;
        }

        internal static bool IsLockedForLocalPlayer(ItemDrop drop) {
            return IsLockedFor(drop, LocalPid);
        }

        internal static bool TryGetEntry(ZDOID drop, out Entry entry) {
            return entries.TryGetValue(drop, out entry);
        }

        internal static float SecondsLeft(ZDOID drop) {
            return entries.TryGetValue(drop, out Entry e)
                ? Mathf.Max(0f, e.ExpiresAt - Time.realtimeSinceStartup) : 0f;
        }

        internal static void Tick(float now) {
            if (entries.Count == 0) return;
            // The stale drops are collected into a list before removal because removing from the
            // dictionary while enumerating it would throw.
            List<ZDOID> stale = entries.Values.Where(e => now > e.ExpiresAt + 5f).Select(e => e.Drop).ToList();
            for (int i = 0; i < stale.Count; i++) entries.Remove(stale[i]);
        }

        internal static void Reset() {
            entries.Clear();
        }
    }

    /// <summary>Who may take a drop right now, as seen by one player.</summary>
    internal enum LockState { Free, Rolling, ReservedForMe, ReservedForOther }

    /// <summary>A lock's phase, one byte on the wire.</summary>
    internal enum LockPhase : byte { Free, Rolling, Reserved }
}
