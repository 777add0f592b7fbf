/*
 * Checks plug-in startup and UI choice against a test host: that the loaded plug-in logs its start
 * message, serves the page and system info, refuses untrusted posts, and opens the web UI in a
 * browser. It also checks which UI surface the policy resolvers choose. The asserted "Linux"
 * platform and the browser fallback assume the tests run on Linux.
 */
using RhinoBanana.Adapters.RhinoHost;
using Xunit;

namespace RhinoBanana.Tests;

public class StartTests
{
    [Fact]
    public async Task Loaded_plugin_serves_the_page_and_system_info()
    {
        // The value is discarded, and the property is read before the console text is inspected.
        _ = PluginHost.Url;
        Assert.Contains("RhinoBanana: plug-in loaded.", PluginHost.Console.ToString());
        var (pageStatus, page, _) = await PluginHost.GetBytesAsync("/");
        Assert.Equal(200, pageStatus);
        Assert.Contains("<title>RhinoBanana</title>", System.Text.Encoding.UTF8.GetString(page));

        var (status, body) = await PluginHost.GetJsonAsync("/api/system-info");
        Assert.Equal(200, status);
        Assert.True(body.GetProperty("ok").GetBoolean());
        Assert.Equal("Linux", body.GetProperty("data").GetProperty("platform").GetProperty("name").GetString());
        Assert.Equal("rhino", body.GetProperty("data").GetProperty("host").GetProperty("kind").GetString());
    }

    [Fact]
    public async Task Post_without_the_trust_headers_is_refused()
    {
        // The post is sent with trusted set to false, which leaves out the trust headers, so the
        // server must answer 403 even for a well-formed body.
        var (status, _) = await PluginHost.PostJsonAsync("/api/debug/logging", "{\"enabled\":true}", trusted: false);
        Assert.Equal(403, status);
    }

    [Theory]
    [InlineData("RhinoBananaOpenWebUI")]
    [InlineData("_RhinoBanana")]
    public void Web_ui_commands_open_the_browser_fallback_on_linux(string command)
    {
        _ = PluginHost.Url;
        // The console length is recorded first so the assertion searches only the text this
        // command wrote, not earlier output containing the same URL.
        var before = PluginHost.Console.ToString().Length;
        PluginHost.RunCommand(command);
        Assert.Contains("Web UI opened in browser at " + PluginHost.Url, PluginHost.Console.ToString()[before..]);
    }

    [Theory]
    [InlineData(8, "Windows", false, true, true)]
    [InlineData(8, "Windows", true, true, false)]
    [InlineData(7, "Windows", false, false, true)]
    [InlineData(8, "macOS", false, true, true)]
    [InlineData(8, "Linux", false, false, true)]
    public void Ui_policy_picks_panel_or_browser(int major, string platform, bool netFramework, bool panel, bool browser)
    {
        // The rows show that Rhino 8 gives a panel on Windows and macOS. Rhino 7 and Linux get
        // only the browser. On Windows, .NET Framework keeps the panel and drops the browser.
        var policy = RhinoHostUiPolicyResolver.Resolve(major, platform, netFramework);
        Assert.Equal(new RhinoHostUiPolicy(panel, browser), policy);
        // Panel recovery is expected only where a panel was chosen on Windows, so the macOS panel
        // row expects it disabled.
        Assert.Equal(panel && platform == "Windows", RhinoBananaPanelSurfaceRecoveryPolicy.Resolve(policy, major, platform).Enabled);
    }
}
