/*
 * Tests that Zeit.Lesen parses "HH:mm" text into a TimeSpan, returning false with TimeSpan.Zero on
 * bad input, and that Zeit.Text formats it back.
 */
using PflegeApp.Modelle;
using Xunit;

namespace PflegeApp.Tests;

public class ZeitTests
{
    [Fact]
    public void Lesen_und_Text_sind_umkehrbar()
    {
        Assert.True(Zeit.Lesen("07:30", out var t));
        Assert.Equal(new TimeSpan(7, 30, 0), t);
        Assert.Equal("07:30", Zeit.Text(t));
    }

    /// <summary>
    /// Rejected cases are minutes above 59, empty, null, and hour 24.
    /// </summary>
    [Theory]
    [InlineData("7:75")]
    [InlineData("")]
    [InlineData(null)]
    [InlineData("24:00")]
    public void Lesen_lehnt_Unlesbares_ab(string? text)
    {
        Assert.False(Zeit.Lesen(text, out var t));
        Assert.Equal(TimeSpan.Zero, t);
    }

    [Fact]
    public void Text_beginnt_nach_24_Uhr_wieder_bei_null()
    {
        // 24:20 formats as 00:20, so Text shows only the time of day.
        Assert.Equal("00:20", Zeit.Text(new TimeSpan(24, 20, 0)));
    }
}
