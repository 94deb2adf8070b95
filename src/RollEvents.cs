/*
 * Turns roll activity into JSON event strings and delivers each one to every registered listener.
 * Each public Raise method first checks whether anyone is listening, so no JSON is built when the
 * list is empty. Begin writes the shared event, side and rollId fields. The caller then appends
 * its own fields, and Raise closes the object, serializes it once and hands the same string to
 * each listener in turn. Player id lists such as members and notEligible are written as
 * invariant-culture decimal strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ItemFavoriteFramework {
    /// <summary>
    /// Observer bus for roll activity. Each event arrives as one JSON-object
    /// string with an "event" discriminator.
    /// </summary>
    internal static class RollEvents {
        private static readonly List<Action<string>> listeners = new List<Action<string>>();

        internal static void Add(Action<string> listener) {
            if (listener != null && !listeners.Contains(listener)) listeners.Add(listener);
        }

        internal static void Remove(Action<string> listener) {
            listeners.Remove(listener);
        }

        /// <summary>Delivers one event to every subscriber; a throwing listener
        /// is logged and skipped so one broken consumer cannot starve the rest.</summary>
        private static void Raise(JsonBuilder json) {
            if (listeners.Count == 0) return;
            // EndObject closes the object that Begin opened, so each caller must leave its own
            // arrays closed before calling Raise. The string is built once and shared by every
            // listener.
            string payload = json.EndObject().ToString();
            // The listeners are copied first because a listener that calls Add or Remove during
            // delivery would otherwise change the list mid-enumeration and throw.
            foreach (Action<string> listener in listeners.ToArray()) {
                try {
                    listener(payload);
                } catch (Exception ex) {
                    Logger.LogError(
                        $"A roll listener ({listener.Method.DeclaringType?.FullName}.{listener.Method.Name}) threw: {ex}");
                }
            }
        }

        private static JsonBuilder Begin(string name, string side, string rollId) {
            // A null rollId becomes an empty string, but side is written as given.
            return new JsonBuilder().BeginObject()
                .Str("event", name).Str("side", side).Str("rollId", rollId ?? "");
        }

        internal static void RaiseAccepted(string rollId, string side) {
            if (listeners.Count == 0) return;
            Raise(Begin("accepted", side, rollId));
        }

        internal static void RaiseRefused(string rollId, string reason, string side) {
            if (listeners.Count == 0) return;
            Raise(Begin("refused", side, rollId).Str("reason", reason ?? ""));
        }

        internal static void RaisePrompt(ClientRoll roll) {
            if (listeners.Count == 0) return;
            // Builds the prompt event from the client roll. The members array holds one string per
            // player id, for example 42 becomes "42".
            JsonBuilder json = Begin("prompt", "client", roll.RollId)
                .Str("prefab", roll.Prefab).Str("name", roll.Name).Str("label", roll.Label)
                .Str("groupId", roll.GroupId).Num("seconds", roll.SecondsLeft)
                .Bool("wishlisted", roll.Wishlisted)
                .BeginArray("members");
            foreach (long member in roll.Members)
                json.Str(null, member.ToString(CultureInfo.InvariantCulture));
            Raise(json.EndArray());
        }

        internal static void RaiseVote(string rollId, long voter, int voted, int of, string side) {
            if (listeners.Count == 0) return;
            Raise(Begin("vote", side, rollId).Id("player", voter).Num("voted", voted).Num("of", of));
        }

        /// <summary>
        /// tallies must not be null because it is enumerated without a check, and nameOf is called
        /// once per tally to fill each entry's name. A null notEligible still produces an empty
        /// array.
        /// </summary>
        internal static void RaiseResult(string rollId, string side, RollOutcome outcome,
            long winner, string winnerName, float reserveSeconds, string prefab,
            string label, string groupId, IList<RollTally> tallies,
            Func<long, string> nameOf, IList<long> notEligible) {
            if (listeners.Count == 0) return;
            JsonBuilder json = Begin("result", side, rollId)
                .Str("outcome", RollIds.OutcomeName(outcome))
                .Id("winner", winner).Str("winnerName", winnerName ?? "")
                .Num("reserveSeconds", reserveSeconds)
                .Str("prefab", prefab ?? "").Str("label", label ?? "").Str("groupId", groupId ?? "")
                .BeginArray("rolls");
            // Each tally becomes a nested object holding the player, name, choice name, roll and
            // reroll count.
            foreach (RollTally tally in tallies)
                json.BeginObject().Id("player", tally.Pid).Str("name", nameOf(tally.Pid))
                    .Str("choice", RollIds.ChoiceName(tally.Choice))
                    .Num("roll", tally.Roll).Num("rerolls", tally.Rerolls).EndObject();
            json.EndArray().BeginArray("notEligible");
            if (notEligible != null)
                foreach (long pid in notEligible)
                    json.Str(null, pid.ToString(CultureInfo.InvariantCulture));
            Raise(json.EndArray());
        }

        internal static void RaiseLock(RollLocks.Entry entry, float secondsLeft, string side) {
            if (listeners.Count == 0) return;
            // The rollId is rebuilt from the entry's drop and nonce, so the cached entry and the
            // wire form share one id.
            Raise(Begin("lock", side, RollIds.Format(entry.Drop, entry.Nonce))
                .Str("phase", RollIds.PhaseName(entry.Phase))
                .Id("winner", entry.WinnerPid).Num("secondsLeft", secondsLeft));
        }

        /// <summary>
        /// Same lock event for callers that hold the raw fields rather than a cached Entry.
        /// </summary>
        internal static void RaiseLock(ZDOID drop, long nonce, LockPhase phase, long winner,
            float secondsLeft, string side) {
            if (listeners.Count == 0) return;
            Raise(Begin("lock", side, RollIds.Format(drop, nonce))
                .Str("phase", RollIds.PhaseName(phase)).Id("winner", winner)
                .Num("secondsLeft", secondsLeft));
        }
    }
}
