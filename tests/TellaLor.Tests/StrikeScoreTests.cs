/*
 * Tests StrikeScore's mapping of a score onto bar heights. A positive score drives the green side.
 * A negative score drives the red side with its magnitude, and the other side is zeroed. When a
 * score falls back from a higher one, the earlier height stays as the ghost; a rise clears the
 * ghost.
 */
using TellaLor.Models;
using Xunit;

namespace TellaLor.Tests
{
    /// <summary>
    /// The meter's bars: a score sets one side's heights and keeps the previous score as a ghost
    /// when it falls back.
    /// </summary>
    public class StrikeScoreTests
    {
        [Fact]
        public void ARisingGreenScoreClearsTheGhostAndAFallingOneKeepsIt()
        {
            var score = new StrikeScore("EURUSD", 1, 5);

            score.Score = 3;
            score.Score = 7;
            // Both steps rise (3 to 7), so no ghost is kept.
            Assert.Equal((7.0, 0.0), (score.GreenHeight, score.GreenHeight_Previous));

            score.Score = 4;
            // A fall from 7 to 4 keeps 7 as the ghost. The title shows the sign.
            Assert.Equal((4.0, 7.0), (score.GreenHeight, score.GreenHeight_Previous));
            Assert.Equal("+4", score.WindowTitle);
        }

        [Fact]
        public void ARedScoreShowsAsPositiveHeightsAndClearsTheGreenSide()
        {
            var score = new StrikeScore("EURUSD", 1, 5);

            score.Score = 6;
            score.Score = -5;
            score.Score = -2;

            // Switching to a negative score clears both green values.
            Assert.Equal((0.0, 0.0), (score.GreenHeight, score.GreenHeight_Previous));
            // From -5 to -2 the magnitude falls, so 5 stays as the red ghost.
            Assert.Equal((2.0, 5.0), (score.RedHeight, score.RedHeight_Previous));
        }

        [Fact]
        public void AZeroScoreLeavesTheBarsAsTheyAre()
        {
            var score = new StrikeScore("EURUSD", 1, 5);
            var changed = new List<string>();
            score.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            score.Score = 5;
            // A zero score sets no heights, so green stays at 5.
            score.Score = 0;

            Assert.Equal(5.0, score.GreenHeight);
            // This passes on a GreenHeight notice from either assignment.
            Assert.Contains("GreenHeight", changed);
        }
    }
}
