/*
 * Checks that Naming.Try returns a cleaned name or a reason it is wrong, and that Naming.Keep
 * returns the cleaned name or Naming.Nobody, for ordinary, reserved and banned input.
 */
using Quamevel.Accounts.Contract;
using Xunit;

namespace Quamevel.Tests;

public class NamingTests
{
    [Fact]
    public void ANameIsCleanedAndKept()
    {
        // Outer spaces, the tab run and the zero-width space are removed, leaving "Sara Jan".
        var (name, wrong) = Naming.Try("  Sara \t  Jan\u200B ");
        Assert.Null(wrong);
        Assert.Equal("Sara Jan", name);
        Assert.Equal("Sara Jan", Naming.Keep("  Sara \t  Jan\u200B "));
    }

    [Theory]
    [InlineData("Admin", null)]
    [InlineData("gone:kaveh", null)]
    [InlineData("the rogue", "rogue")]
    public void AReservedOrBannedNameIsRefused(string raw, string? banned)
    {
        var (name, wrong) = Naming.Try(raw, banned is null ? null : [banned]);
        Assert.Null(name);
        Assert.NotNull(wrong);
        Assert.Equal(Naming.Nobody, Naming.Keep(raw, banned is null ? null : [banned]));
    }
}
