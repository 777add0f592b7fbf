/*
 * Unit checks for three web server helpers: the path guard, the query string parser, and the
 * loader that lays a constants JSON file over built-in defaults.
 */
using RhinoBanana.Adapters.Web;
using Xunit;

namespace RhinoBanana.Tests;

public class WebServerRulesTests
{
    [Fact]
    public void PathGuard_refuses_a_blank_path()
    {
        // Paths inside and outside the root are checked through the file routes (OutputFolderTests, MaterialLibraryTests).
        Assert.False(PathGuard.IsWithinRoot(Path.GetTempPath(), " "));
    }

    [Fact]
    public void QueryStringParser_decodes_the_first_exact_key()
    {
        // With the key repeated, the first value wins; %2F decodes to "/" and "+" to a space.
        Assert.True(QueryStringParser.TryGet("/api/file?path=a%2Fb+c.png&path=x", "path", out var value));
        Assert.Equal("a/b c.png", value);
        // Key matching is case-sensitive, so "Path" does not match "path".
        Assert.False(QueryStringParser.TryGet("/api/file?Path=x", "path", out _));
        // A value that is not a number yields the given default.
        Assert.Equal(7, QueryStringParser.GetIntOrDefault("/x?limit=abc", "limit", 7));
    }
}

public class AppConstantsFileTests
{
    [Theory]
    [InlineData("{\"webUi\":{\"preferredPort\":18000}}", true)]
    [InlineData("{\"webUi\":{\"preferredPort\":\"18000\"}}", false)]
    [InlineData("[1]", false)]
    [InlineData("{\"webUi\":", false)]
    public void Constants_file_is_laid_over_the_defaults(string json, bool loads)
    {
        // A wrongly typed value, a non-object root or truncated JSON each fail with an error.
        Assert.Equal(loads, RhinoBanana.Domain.Contracts.AppConstantsContractLoader.TryLoadMerged(json, out var constants, out var error));
        Assert.Equal(loads, error is null);
        if (loads)
        {
            Assert.Equal(18000, constants.WebUi.PreferredPort);
            // Keys absent from the file keep their defaults, here 50 × 1024 × 1024 bytes.
            Assert.Equal(52428800, constants.WebServer.MaxInboundBytes);
        }
    }
}
