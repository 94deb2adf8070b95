/*
 * Decides one roll. Each member gets a tally, and a missing or None vote counts as Pass. Every
 * Need or Greed voter draws from the supplied random callback. Only players sharing the highest
 * choice value compete. Their highest roll wins, and tied leaders reroll among themselves until
 * one is ahead or the round limit forces a random draw among them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ItemFavoriteFramework {
    /// <summary>
    /// Decides a roll: the highest choice among need and greed wins, the highest
    /// roll within it takes the item, and ties are rerolled up to a limit, after
    /// which one of the tied players is drawn at random.
    /// </summary>
    internal static class RollResolver {
        private const int MaxRounds = 10;
        /// <summary>
        /// Read and cleared on the next Resolve call only, where it sets every roll to 50.
        /// </summary>
        internal static bool ForceTieOnce;

        internal static RollOutcome Resolve(IList<long> members, IDictionary<long, RollChoice> votes,
            Func<int, int, int> random, out long winner, out List<RollTally> tallies) {
            winner = 0L;
            tallies = new List<RollTally>();
            foreach (long pid in members) {
                RollChoice choice = votes.TryGetValue(pid, out RollChoice vote) && vote != RollChoice.None
                    ? vote : RollChoice.Pass;
                tallies.Add(new RollTally { Pid = pid, Choice = choice });
            }
            bool forceTie = ForceTieOnce;
            ForceTieOnce = false;
            foreach (RollTally tally in tallies)
                if (tally.Choice == RollChoice.Need || tally.Choice == RollChoice.Greed)
                    tally.Roll = forceTie ? 50 : random(1, 101);
            RollChoice best = tallies.Count == 0 ? RollChoice.Pass : tallies.Max(t => t.Choice);
            // This also covers an empty member list and a roll where everyone passed.
            if (best <= RollChoice.Pass) return RollOutcome.AllPassed;
            List<RollTally> contenders = tallies.Where(t => t.Choice == best).ToList();
            // Example: two Need voters both at 50 each reroll once, and Rerolls becomes 1 for
            // each, while Greed voters never enter this loop.
            for (int round = 0; ; round++) {
                int top = contenders.Max(t => t.Roll);
                List<RollTally> leaders = contenders.Where(t => t.Roll == top).ToList();
                if (leaders.Count == 1) {
                    winner = leaders[0].Pid;
                    return RollOutcome.Won;
                }
                // At most ten reroll rounds happen before round ten draws an index into the
                // leaders.
                if (round >= MaxRounds) {
                    winner = leaders[random(0, leaders.Count)].Pid;
                    return RollOutcome.Won;
                }
                foreach (RollTally leader in leaders) {
                    leader.Roll = random(1, 101);
                    leader.Rerolls++;
                }
                // Players who rolled below the top score this round drop out, and only the tied
                // leaders carry on.
                contenders = leaders;
            }
        }
    }
}
