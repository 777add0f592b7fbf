/*
 * Handles GET requests by returning a storage-usage scan from IPluginStorageUsageService inside a
 * JSON data envelope. The parameterless constructor creates a new PluginStorageUsageService.
 */
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Api;

internal sealed class PluginStorageUsageEndpoint : ApiEndpointBase
{
    private readonly IPluginStorageUsageService _storageUsageService;

    internal PluginStorageUsageEndpoint()
        : this(new PluginStorageUsageService())
    {
    }

    internal PluginStorageUsageEndpoint(IPluginStorageUsageService storageUsageService)
    {
        _storageUsageService = storageUsageService;
    }

    protected override async System.Threading.Tasks.Task HandleCoreAsync(System.IO.Stream stream, HttpRequest request, System.Threading.CancellationToken token)
    {
        if (!request.IsGet)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "").ConfigureAwait(false);
            return;
        }

        // ScanCurrent is synchronous, so it runs on the thread pool. The token goes both to the
        // scan and to Task.Run, which cancels the task if the token fires before the scan starts.
        var response = await System.Threading.Tasks.Task.Run(
            () => _storageUsageService.ScanCurrent(token),
            token).ConfigureAwait(false);
        await ApiEndpointBase.WriteJsonDataEnvelopeAsync(stream, 200, "OK", response).ConfigureAwait(false);
    }
}
