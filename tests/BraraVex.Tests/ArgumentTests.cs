/*
 * Checks that Quote and ParseArguments round-trip awkward arguments (spaces, quotes, empty,
 * backslashes, trailing backslash) and that parsing drops the -ST flag.
 */
using System.Linq;
using BraraVex;
using Xunit;

// The tests share process-wide state (UiLocale.Language, the loopback ports 12000 and 38731).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ArgumentTests
{
    [Fact]
    public void QuotedArgumentsSplitBackAndDropSteamFlag()
    {
        var args = new[] { "-L", "C:\\Program Files\\Game\\", "say \"hi\"", "", "a\\\\b", "trail\\", "-ST", "-PT" };
        var parsed = GameLaunch.ParseArguments(string.Join(" ", args.Select(GameLaunch.Quote)));
        Assert.Equal(args.Where(arg => arg != "-ST"), parsed);
    }
}
