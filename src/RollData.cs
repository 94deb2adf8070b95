/*
 * Holds the state the roll server keeps for each drop. ServerRoll covers a roll's request,
 * members, timing, votes and result. RollTally holds one member's vote and dice in the result.
 * RollChoice and RollOutcome are byte enums and are cast to a single byte when sent.
 */
using System.Collections.Generic;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace ItemFavoriteFramework {
    internal sealed class RollTally {
        internal long Pid;
        internal RollChoice Choice;
        internal int Roll;
        internal int Rerolls;
    }

    internal sealed class ServerRoll {
        internal string RollId;
        internal ZDOID Drop;
        internal long Nonce;
        internal ServerPeer Requester;
        internal int RequestNo;
        internal readonly List<long> Members = new List<long>();
        /// <summary>
        /// Requested ids that were not admitted: no connected peer with the mod, or beyond the
        /// member cap.
        /// </summary>
        internal readonly List<long> NotEligible = new List<long>();
        internal float RollSeconds;
        internal float ReserveSeconds;
        internal ServerRollPhase Phase;
        /// <summary>
        /// The meaning depends on Phase: end of validation, end of voting, end of the reservation,
        /// or end of a Free record's grace period.
        /// </summary>
        internal float Deadline;
        internal readonly Dictionary<long, RollChoice> Votes = new Dictionary<long, RollChoice>();
        internal string Label = "";
        internal string GroupId = "";
        internal string Source = "";
        internal string Prefab = "";
        internal int PrefabHash;
        internal byte[] ItemBytes;
        internal Vector3 Position;
        internal RollOutcome Outcome;
        internal long WinnerPid;
        internal string WinnerName = "";
        internal List<RollTally> Tallies = new List<RollTally>();
    }

    /// <summary>A vote, one byte on the wire; ordered so Need beats Greed beats Pass.</summary>
    internal enum RollChoice : byte { None = 0, Pass = 1, Greed = 2, Need = 3 }

    internal enum RollOutcome : byte { Won, AllPassed, Cancelled }

    internal enum ServerRollPhase { Validating, Rolling, Reserved, Free }
}
