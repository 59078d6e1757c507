/*
 * Checks the statistics helpers on small float arrays whose results can be worked by hand. The
 * tests cover means and maxima over a start index and count, an overall mean with each sample
 * clamped to limits, a sample standard deviation that skips negative readings, and the coefficient
 * of variance.
 */
using RALRITEC.Models;
using Xunit;

namespace RALRITEC.Tests
{
    public class StatisticsTests
    {
        [Fact]
        public void MeanAndMaxUseTheSelectedRangeAndReturnZeroPastTheEnd()
        {
            var values = new float[] { 1, 2, 3, 10 };
            // The range is given as a start and a count: (1+2+3)/3 = 2, while start 2 with count 3
            // runs past the four values and gives 0.
            Assert.Equal(2m, Statistics.Mean(values, 0, 3));
            Assert.Equal(0m, Statistics.Mean(values, 2, 3));
            Assert.Equal(10m, Statistics.Max(values, 0, 4));
            // With only negative values, Max gives 0 rather than -2.
            Assert.Equal(0m, Statistics.Max(new float[] { -4, -2 }, 0, 2));
        }

        [Fact]
        public void OverallMeanClampsEachSampleToTheLimits()
        {
            var values = new float[] { -5, 10, 1000000 };
            // −5 is raised to 0 and 1000000 is lowered to 1000, so the mean is (0+10+1000)/3.
            Assert.Equal(1010m / 3m, Statistics.OverallMean(values, 0, 3, 0m, 1000m));
        }

        [Fact]
        public void StandardDeviationUsesTheSelectedRangeSkipsNegativeReadingsAndNeedsTwoSamples()
        {
            // The deviations from 4 square to 4+0+4 = 8, and 8/(3−1) = 4, whose root is 2.
            Assert.Equal(2m, Statistics.StandardDeviation(new float[] { 2, 4, 6 }, 4m));
            Assert.Equal(2m, Statistics.StandardDeviation(new float[] { 100, 2, 4, 6 }, 1, 3, 4m));
            // The −9999 reading is skipped, which leaves the same three samples as the first case.
            Assert.Equal(2m, Statistics.StandardDeviation(new float[] { 2, -9999, 4, 6 }, 4m));
            // A single sample gives −0.1 instead of a deviation.
            Assert.Equal(-0.1m, Statistics.StandardDeviation(new float[] { 2 }, 2m));
        }

        [Fact]
        public void CoefficientOfVarianceIsZeroAtAZeroMean()
        {
            // The coefficient is the deviation over the mean, 2/4 = 0.5; a zero mean gives 0
            // instead of a division.
            Assert.Equal(0.5m, Statistics.CoefficientOfVariance(2m, 4m));
            Assert.Equal(0m, Statistics.CoefficientOfVariance(2m, 0m));
        }
    }
}
