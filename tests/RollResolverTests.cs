using System.Collections.Generic;
using Xunit;

namespace ItemFavoriteFramework.Tests
{
    /// <summary>The rules that decide a roll (job 25): Need over Greed over Pass, the highest roll, ties rerolled.</summary>
    public class RollResolverTests
    {
        [Fact]
        public void NeedBeatsGreedTheHighestRollWinsTiesRerollAndNoVoteIsAPass()
        {
            // Rolls are drawn in member order: 90 for the Greed, then a tie of 40 between the Needs, then 10 and 70.
            Queue<int> draws = new Queue<int>(new[] { 90, 40, 40, 10, 70 });
            var votes = new Dictionary<long, RollChoice> { { 1, RollChoice.Greed }, { 2, RollChoice.Need }, { 3, RollChoice.Need } };
            RollOutcome outcome = RollResolver.Resolve(new List<long> { 1, 2, 3, 4 }, votes, (min, max) => draws.Dequeue(),
                out long winner, out List<RollTally> tallies);
            Assert.Equal(RollOutcome.Won, outcome);
            Assert.Equal(3L, winner);
            Assert.Equal(1, tallies[2].Rerolls);
            Assert.Equal(0, tallies[0].Rerolls);
            Assert.Equal(RollChoice.Pass, tallies[3].Choice);
            Assert.Equal(0, tallies[3].Roll);

            var passes = new Dictionary<long, RollChoice> { { 1, RollChoice.Pass }, { 2, RollChoice.None } };
            Assert.Equal(RollOutcome.AllPassed, RollResolver.Resolve(new List<long> { 1, 2 }, passes, (min, max) => 50, out winner, out _));
            Assert.Equal(0L, winner);
        }
    }
}
