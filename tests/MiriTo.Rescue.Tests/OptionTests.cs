/*
 * Checks that a mistyped command line exits with Cli.BadRequest and an error naming what was
 * wrong, for an unknown option and for -o with no value after it.
 */
using static MiriTo.Rescue.Tests.Archives;

namespace MiriTo.Rescue.Tests;

/// <summary>What was typed wrong is a bad request, said plainly.</summary>
public sealed class OptionTests
{
    [Fact]
    public async Task An_unknown_option_or_a_missing_value_is_a_bad_request()
    {
        var (code, _, error) = await RunAsync("list", "x.zip", "--bogus");
        Assert.Equal(Cli.BadRequest, code);
        Assert.Contains("\"--bogus\" is not an option this tool knows.", error);

        (code, _, error) = await RunAsync("open", "x.zip", "-o");
        Assert.Equal(Cli.BadRequest, code);
        Assert.Contains("--out needs a value after it.", error);
    }
}
