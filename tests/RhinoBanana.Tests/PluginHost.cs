using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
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
    /// <summary>
    /// App data, output folders and request files for the whole run go under this one temporary
    /// folder, unique per run.
    /// </summary>
    internal static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "rb-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Collects all plug-in console output of the run; tests read it back by slicing from a
    /// recorded length.
    /// </summary>
    internal static readonly StringWriter Console = new();
    /// <summary>
    /// Lazy runs Start once, on the first read of Url, thread-safely under Lazy's default mode.
    /// </summary>
    private static readonly Lazy<string> BaseUrl = new(Start);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// A module initializer runs before any test code, so XDG_CONFIG_HOME points here before the
    /// plug-in first reads it; AppData below is where the tests expect the plug-in's own folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
    }

    internal static string Url => BaseUrl.Value;

    internal static string AppData => Path.Combine(ConfigHome, "RhinoBanana");

    private static string Start()
    {
        // Synchronized, since server threads and the test thread can write to the console at once.
        Host.Output = TextWriter.Synchronized(Console);
        // A document is created only when none is active yet.
        RhinoDoc.ActiveDoc ??= RhinoDoc.CreateHeadless(null);
        Host.Load(new RhinoBananaPlugIn());
        // The plug-in is loaded before its web server is started, and the server's URL becomes the
        // base for every request.
        return RhinoBananaPlugIn.Instance.GetOrStartWebUiServer().Url;
    }

    /// <summary>Runs a command as typed, with the given lines waiting as its answers.</summary>
    internal static void RunCommand(string name, params string[] typedLines)
    {
        // Reading Url starts the plug-in first if needed.
        _ = Url;
        // Each entry becomes one typed line and an empty entry an empty answer line; the final
        // newline ends the last answer.
        Host.Input = new StringReader(string.Join("\n", typedLines) + "\n");
        RhinoApp.RunScript(name, false);
    }

    internal static async Task<(int Status, JsonElement Body)> GetJsonAsync(string path)
    {
        // Trimming the base URL's slash keeps paths that begin with '/' from doubling it.
        using var response = await Http.GetAsync(Url.TrimEnd('/') + path);
        return ((int)response.StatusCode, await ReadJsonAsync(response));
    }

    /// <summary>
    /// GET requests go without trust headers unless asked for; the response is returned undisposed
    /// so callers can read its headers.
    /// </summary>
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

    /// <summary>
    /// POST requests carry the trust headers unless a test turns them off.
    /// </summary>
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
        // A custom request header plus an Origin equal to the server's own base URL.
        request.Headers.Add("X-RhinoBanana-Request", "1");
        request.Headers.Add("Origin", Url.TrimEnd('/'));
    }

    private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        // An empty or blank body gives a default JsonElement; Clone makes the element independent
        // of its parsed JsonDocument.
        return string.IsNullOrWhiteSpace(text) ? default : JsonDocument.Parse(text).RootElement.Clone();
    }
}

/// <summary>Sets the active document for a test and puts the previous one back.</summary>
internal sealed class ActiveDoc : IDisposable
{
    /// <summary>
    /// Captured by the field initializer before the constructor makes the new document active.
    /// </summary>
    private readonly RhinoDoc? _previous = RhinoDoc.ActiveDoc;

    internal ActiveDoc(RhinoDoc doc)
    {
        // Starting the plug-in first lets its load run before this document becomes active.
        _ = PluginHost.Url;
        Doc = doc;
        RhinoDoc.ActiveDoc = doc;
    }

    internal RhinoDoc Doc { get; }

    public void Dispose() => RhinoDoc.ActiveDoc = _previous;
}

/// <summary>
/// Storage on 127.0.0.1 in the shapes of Firebase Storage (/v0/b/{bucket}/o/{object}?alt=media and /{bucket}/{object},
/// refusing requests with neither an Authorization header nor a token); RHINOBANANA_STORAGE_URL points at it while it runs.
/// </summary>
internal sealed class LocalStorage : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string? _previousUrl = Environment.GetEnvironmentVariable("RHINOBANANA_STORAGE_URL");

    internal LocalStorage(Dictionary<string, byte[]> objects)
    {
        // Binding port 0 asks the system for a free port, which is released so the HttpListener
        // can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The plug-in reads this variable to find its storage host, so while this object lives its
        // requests come here.
        Environment.SetEnvironmentVariable("RHINOBANANA_STORAGE_URL", Url);
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                Requests.Add(context.Request.RawUrl!);
                var path = context.Request.RawUrl!.Split('?')[0];
                // "/v0/b/bkt/o/a%2Fb.png" drops "/v0/b/", "/o/" becomes "/" and unescaping gives
                // "bkt/a/b.png"; "/bkt/a.png" just drops the leading slash; either way the key is
                // bucket then object.
                var key = Uri.UnescapeDataString(path.StartsWith("/v0/b/") ? path[6..].Replace("/o/", "/") : path[1..]);
                // With neither an Authorization header nor a token query value the answer is 401;
                // otherwise 200 for a known key and 404 for any other.
                context.Response.StatusCode = context.Request.Headers["Authorization"] is null && context.Request.QueryString["token"] is null ? 401 : objects.ContainsKey(key) ? 200 : 404;
                if (key.EndsWith(".png"))
                    context.Response.ContentType = "image/png";
                if (context.Response.StatusCode == 200)
                    await context.Response.OutputStream.WriteAsync(objects[key]);
                context.Response.Close();
            }
        });
    }

    internal string Url { get; }

    /// <summary>The path and query of each request, in order.</summary>
    internal List<string> Requests { get; } = new();

    public void Dispose()
    {
        // The previous storage URL is put back before the listener closes.
        Environment.SetEnvironmentVariable("RHINOBANANA_STORAGE_URL", _previousUrl);
        _listener.Close();
    }
}
