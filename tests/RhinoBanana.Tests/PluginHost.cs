using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Rhino;
using Rhino.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RhinoBanana.Tests;

/// <summary>
/// Starts the plug-in once for the test run as the example host does (a stand-in document, OnLoad,
/// the web server) and calls its jobs over HTTP. App data goes to a temporary folder.
/// </summary>
internal static class PluginHost
{
    internal static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "rb-tests-" + Guid.NewGuid().ToString("N"));
    internal static readonly StringWriter Console = new();
    private static readonly Lazy<string> BaseUrl = new(Start);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);
    }

    internal static string Url => BaseUrl.Value;

    internal static string AppData => Path.Combine(ConfigHome, "RhinoBanana");

    private static string Start()
    {
        Host.Output = TextWriter.Synchronized(Console);
        RhinoDoc.ActiveDoc ??= RhinoDoc.CreateHeadless(null);
        Host.Load(new RhinoBananaPlugIn());
        return RhinoBananaPlugIn.Instance.GetOrStartWebUiServer().Url;
    }

    /// <summary>Runs a command as typed, with the given lines waiting as its answers.</summary>
    internal static void RunCommand(string name, params string[] typedLines)
    {
        _ = Url;
        Host.Input = new StringReader(string.Join("\n", typedLines) + "\n");
        RhinoApp.RunScript(name, false);
    }

    internal static async Task<(int Status, JsonElement Body)> GetJsonAsync(string path)
    {
        using var response = await Http.GetAsync(Url.TrimEnd('/') + path);
        return ((int)response.StatusCode, await ReadJsonAsync(response));
    }

    internal static async Task<(int Status, byte[] Body, HttpResponseMessage Response)> GetBytesAsync(string path, bool trusted = false)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Url.TrimEnd('/') + path);
        if (trusted)
        {
            AddTrustHeaders(request);
        }

        var response = await Http.SendAsync(request);
        return ((int)response.StatusCode, await response.Content.ReadAsByteArrayAsync(), response);
    }

    internal static async Task<(int Status, JsonElement Body)> PostJsonAsync(string path, string json, bool trusted = true)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Url.TrimEnd('/') + path)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        if (trusted)
        {
            AddTrustHeaders(request);
        }

        using var response = await Http.SendAsync(request);
        return ((int)response.StatusCode, await ReadJsonAsync(response));
    }

    private static void AddTrustHeaders(HttpRequestMessage request)
    {
        request.Headers.Add("X-RhinoBanana-Request", "1");
        request.Headers.Add("Origin", Url.TrimEnd('/'));
    }

    private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        return string.IsNullOrWhiteSpace(text) ? default : JsonDocument.Parse(text).RootElement.Clone();
    }
}
