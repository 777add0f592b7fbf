/*
 * Handles GET requests by sending a HEAD request to each storage host at the same time and
 * reporting which ones answered. ProbeHosts is either the configured storage origin's authority
 * alone, or three fixed Google hosts. Each probe counts as Ok as soon as any response headers
 * arrive. A thrown exception is sorted by RemoteNetworkErrorClassifier into a socket access-denied
 * failure, which gets firewall guidance, or a plain failure, which keeps the exception message.
 * The response marks Blocked when any probe was denied.
 */
using System.Linq;
using RhinoBanana.Adapters.Web.Api.SaveFiles;
using RhinoBanana.Domain.Contracts.Generated;

namespace RhinoBanana.Adapters.Web.Api;

internal sealed class NetworkConnectivityEndpoint : ApiEndpointBase
{
    /// <summary>
    /// One static client serves every probe. Redirects are turned off, so a 3xx answer is recorded
    /// as the host's own status. Each request times out after 8 seconds.
    /// </summary>
    private static readonly System.Net.Http.HttpClient SharedHttp = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler
    {
        AllowAutoRedirect = false
    })
    {
        Timeout = System.TimeSpan.FromSeconds(8)
    };

    private static readonly string[] GoogleProbeHosts = new[]
    {
        "storage.googleapis.com",
        "firebasestorage.googleapis.com",
        "www.googleapis.com"
    };

    /// <summary>
    /// With RHINOBANANA_STORAGE_URL set, only that storage origin is probed.
    /// </summary>
    private static string[] ProbeHosts => LibraryInstall.FirebaseStorageMediaUriBuilder.ConfiguredStorageOrigin is { } origin
        ? new[] { origin.Authority }
        : GoogleProbeHosts;

    protected override async System.Threading.Tasks.Task HandleCoreAsync(System.IO.Stream stream, HttpRequest request, System.Threading.CancellationToken token)
    {
        // Only GET is served. Any other method gets a bare 405.
        if (!request.IsGet)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "").ConfigureAwait(false);
            return;
        }

        ConnectivityCheckResult[] checks = await ProbeHostsAsync(token).ConfigureAwait(false);
        var response = new NetworkConnectivityResponse
        {
            Blocked = checks.Any(check => check.BlockedByAccessPermissions),
            CheckedHosts = ProbeHosts.ToList(),
            AllowlistHosts = RemoteNetworkErrorClassifier.RecommendedAllowlistHosts.ToList(),
            Checks = checks
                .Select(check => new NetworkConnectivityCheck
                {
                    Host = check.Host,
                    Ok = check.Ok,
                    BlockedByAccessPermissions = check.BlockedByAccessPermissions,
                    StatusCode = check.StatusCode,
                    SocketErrorCode = check.SocketErrorCode,
                    Error = check.Error
                })
                .ToList()
        };

        await ApiEndpointBase.WriteJsonDataEnvelopeAsync(stream, 200, "OK", response).ConfigureAwait(false);
    }

    private static async System.Threading.Tasks.Task<ConnectivityCheckResult[]> ProbeHostsAsync(System.Threading.CancellationToken token)
    {
        // ProbeHosts is a property that is evaluated on every access. Each probe starts without
        // being awaited, so all hosts are contacted at once. WhenAll returns the results in the
        // same order as the hosts.
        var tasks = new System.Threading.Tasks.Task<ConnectivityCheckResult>[ProbeHosts.Length];
        for (int i = 0; i < ProbeHosts.Length; i++)
        {
            tasks[i] = ProbeHostAsync(ProbeHosts[i], token);
        }

        return await System.Threading.Tasks.Task.WhenAll(tasks).ConfigureAwait(false);
    }

    private static async System.Threading.Tasks.Task<ConnectivityCheckResult> ProbeHostAsync(string host, System.Threading.CancellationToken token)
    {
        var uri = LibraryInstall.FirebaseStorageMediaUriBuilder.ConfiguredStorageOrigin ?? new System.Uri($"https://{host}/");

        try
        {
            using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Head, uri);
            // ResponseHeadersRead returns once the headers arrive, and the status is never
            // checked. So a 404 or 500 still counts as Ok = true, with that code in StatusCode.
            using var response = await SharedHttp.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);
            return new ConnectivityCheckResult(host, true, false, (int?)response.StatusCode, null, null);
        }
        catch (System.Exception ex)
        {
            // Every exception, including timeouts and cancellation, becomes a failed check instead
            // of propagating. So WhenAll always completes with one result per host.
            bool blocked = RemoteNetworkErrorClassifier.IsSocketAccessDenied(ex);
            string? socketCode = RemoteNetworkErrorClassifier.TryGetSocketErrorCode(ex)?.ToString();
            // Access-denied failures replace the raw exception text with firewall guidance for
            // that host.
            string error = blocked
                ? RemoteNetworkErrorClassifier.BuildFirewallGuidanceMessage(host)
                : ex.Message;

            return new ConnectivityCheckResult(host, false, blocked, null, socketCode, error);
        }
    }

    /// <summary>
    /// An immutable record of one probe. Ok and a status code go together, while failures carry a
    /// blocked flag, an optional socket code and an error message.
    /// </summary>
    private sealed class ConnectivityCheckResult
    {
        internal ConnectivityCheckResult(
            string host,
            bool ok,
            bool blockedByAccessPermissions,
            int? statusCode,
            string? socketErrorCode,
            string? error)
        {
            Host = host;
            Ok = ok;
            BlockedByAccessPermissions = blockedByAccessPermissions;
            StatusCode = statusCode;
            SocketErrorCode = socketErrorCode;
            Error = error;
        }

        internal string Host { get; }

        internal bool Ok { get; }

        internal bool BlockedByAccessPermissions { get; }

        internal int? StatusCode { get; }

        internal string? SocketErrorCode { get; }

        internal string? Error { get; }
    }
}
