/*
 * Pins the French size and uptime texts: units step by 1024, the decimal separator is a comma, and
 * the largest unit absorbs anything bigger.
 */
using DiskCleanup;
using Xunit;

namespace Optimiseur.Tests;

public class FormatTests
{
    /// <summary>
    /// 1023 stays in bytes because division starts only at 1024, and 2048 To stays in To because no
    /// larger unit exists.
    /// </summary>
    [Theory]
    [InlineData(0d, "0 o")]
    [InlineData(1023d, "1023 o")]
    [InlineData(1536d, "1,5 Ko")]
    [InlineData(5d * 1024 * 1024, "5 Mo")]
    [InlineData(1.5 * 1024 * 1024 * 1024, "1,5 Go")]
    [InlineData(2048d * 1024 * 1024 * 1024 * 1024, "2048 To")]
    public void FormatBytesSteps(double bytes, string expected) => Assert.Equal(expected, Format.FormatBytes(bytes));

    /// <summary>
    /// Seconds are dropped, so 4 h 12 min 30 s shows as 4 h 12 min.
    /// </summary>
    [Fact]
    public void FormatUptimeShowsTheTwoLargestUnits()
    {
        Assert.Equal("12 min", Format.FormatUptime(TimeSpan.FromMinutes(12)));
        Assert.Equal("4 h 12 min", Format.FormatUptime(new TimeSpan(4, 12, 30)));
        Assert.Equal("3 j 4 h", Format.FormatUptime(new TimeSpan(3, 4, 12, 0)));
    }
}
