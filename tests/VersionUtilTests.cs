/*
 * Checks VersionUtil.Compare on numeric parts, missing trailing zeros, text labels, case and
 * pre-release suffixes.
 */
using AlroFen.Updater.Services;
using Xunit;

namespace AlroFen.Updater.Tests;

public class VersionUtilTests
{
    [Theory]
    [InlineData("1.10.0", "1.9.0", 1)]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("review.3", "review.1", 1)]
    [InlineData("1.0.0-Beta", "1.0.0-beta", 0)]
    [InlineData("1.0.0-review.1", "1.0.0", -1)] // a pre-release ranks below its release
    public void Compare_OrdersVersionsNumerically(string a, string b, int expected)
    {
        Assert.Equal(expected, VersionUtil.Compare(a, b));
        // Swapping the arguments must negate the result, so each row tests both directions.
        Assert.Equal(-expected, VersionUtil.Compare(b, a));
    }
}
