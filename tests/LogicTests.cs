// The rules that the list and the shared times rest on, one case a branch.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace EnemyTimer.Tests
{
    public class LogicTests
    {
        [Fact]
        public void OrderPutsTheHighestTierFirstAndKeepsEqualNamesTogether()
        {
            // Each tuple is (tier, name, id). Tier 3 comes first, as Robe 4 then Robe 9. Then tier
            // 1 with the names grouped: Duck 1, Duck 5, Gnome 2.
            var items = new[] { (1, "Duck", 5), (3, "Robe", 9), (1, "Gnome", 2), (1, "Duck", 1), (3, "Robe", 4) };
            var ordered = Logic.Order(items, i => i.Item1, i => i.Item2, i => i.Item3).Select(i => i.Item3);
            Assert.Equal(new[] { 4, 9, 1, 5, 2 }, ordered);
        }

        [Theory]
        [InlineData(3605.9f, "1h 0m 5s")]
        [InlineData(65f, "1m 5s")]
        [InlineData(-3f, "0s")]
        public void FormatTimeLeavesOutZeroPieces(float seconds, string expected)
        {
            // The tags are stripped first. 3605.9 gives 1h 0m 5s, with the fraction dropped and
            // the zero minutes kept between hours and seconds. 65 gives 1m 5s, and -3 gives 0s.
            Assert.Equal(expected, Regex.Replace(Logic.FormatTime(seconds, "AA", "BB"), "<[^>]*>", ""));
            Assert.StartsWith("<color=#AA>", Logic.FormatTime(seconds, "AA", "BB"));
        }

        [Fact]
        public void TruncateCutsOnlyLongerNames()
        {
            // Six characters are kept and ".." is added. A name exactly as long as the limit stays
            // unchanged.
            Assert.Equal("Apex P..", Logic.Truncate("Apex Predator", 6));
            Assert.Equal("Robe", Logic.Truncate("Robe", 4));
        }

        [Fact]
        public void FitFactorStaysBetweenTheMinimumAndOne()
        {
            // The factor stays at 1 for the values 0 and 100 in the fourth argument. It drops to
            // 0.83 at 200 and stops at the 0.55 minimum at 1000.
            Assert.Equal(1f, Logic.FitFactor(-150f, 36f, 20f, 0f, 0.55f));
            Assert.Equal(1f, Logic.FitFactor(-150f, 36f, 20f, 100f, 0.55f));
            Assert.Equal(0.83f, Logic.FitFactor(-150f, 36f, 20f, 200f, 0.55f), 3);
            Assert.Equal(0.55f, Logic.FitFactor(-150f, 36f, 20f, 1000f, 0.55f));
        }

        [Fact]
        public void EstimateIsTheScaledMiddleAndThreeTimesForAKill()
        {
            // The middle of 60 and 120 is 90, and scaled by 0.5 that gives 45. Passing true
            // triples it to 135. Even a zero range gives 3 with true.
            Assert.Equal(45f, Logic.EstimateRespawn(60f, 120f, 0.5f, 1f, false));
            Assert.Equal(135f, Logic.EstimateRespawn(60f, 120f, 0.5f, 1f, true));
            Assert.Equal(3f, Logic.EstimateRespawn(0f, 0f, 1f, 1f, true));
        }

        [Fact]
        public void PacketsRoundTripAndBadOnesAreRejectedWhole()
        {
            var target = new Dictionary<int, int>();
            var packet = Logic.Encode(500, new[] { new KeyValuePair<int, int>(1001, 7000), new KeyValuePair<int, int>(1002, Logic.AliveMarker) });
            Assert.True(Logic.Decode(packet, target, out var time));
            Assert.Equal(500, time);
            Assert.Equal(new Dictionary<int, int> { [1001] = 7000, [1002] = Logic.AliveMarker }, target);
            // A key that appears twice keeps its later value, so 1001 ends up as 2.
            Assert.True(Logic.Decode(new[] { 1, 0, 1001, 1, 1001, 2 }, target, out _));
            Assert.Equal(2, target[1001]);
            foreach (var bad in new[] { null, new[] { 1, 500, 1001 }, new[] { 2, 500 } })
            {
                // Each bad packet clears the target, filled by the decodes before it, and sets the
                // time to 0. The last one is rejected for its leading 2 even though it has no
                // pairs.
                Assert.False(Logic.Decode(bad, target, out time));
                Assert.Empty(target);
                Assert.Equal(0, time);
            }
        }

        [Fact]
        public void NeedsUpdateComparesTheAgedTimeWithTheTolerance()
        {
            Assert.True(Logic.NeedsUpdate(Logic.AliveMarker, 0, 5000, 100000));
            Assert.False(Logic.NeedsUpdate(Logic.AliveMarker, 9000, Logic.AliveMarker, 0));
            // 10000 aged by 3000 gives 7000, which is 500 away from 6500. A tolerance of 500 needs
            // no update, but 499 does.
            Assert.False(Logic.NeedsUpdate(10000, 3000, 6500, 500));
            Assert.True(Logic.NeedsUpdate(10000, 3000, 6500, 499));
            // 1000 aged by 3000 would be -2000. That compares as equal to 0, so no update is
            // needed.
            Assert.False(Logic.NeedsUpdate(1000, 3000, 0, 0));
        }
    }
}
