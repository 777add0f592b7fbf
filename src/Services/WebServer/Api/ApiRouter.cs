/*
 * Routes each API request to the first endpoint in a fixed list whose Matches accepts it, and lets
 * that endpoint write the whole response; when none accepts, a bare 404 is written.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoBanana.Services.WebServer.Api;

internal sealed class ApiRouter
{
    /// <summary>
    /// List order is priority: if two endpoints match the same request, only the earlier one ever
    /// runs.
    /// </summary>
    private readonly List<IApiEndpoint> _endpoints = new()
    {
        new SystemInfoEndpoint(),
        new UpdatePluginEndpoint(),
        new DocOutputDirEndpoint(),
        new DocOutputImagesEndpoint(),
        new DocOutputImageMetaEndpoint(),
        new LayerOverridesEndpoint(),
        new SaveFilesEndpoint(),
        new OpenFileEndpoint(),
        new LayersEndpoint(),
        new ViewsEndpoint(),
        new FileStreamEndpoint(),
    };

    internal async Task HandleAsync(Stream stream, HttpRequest request, CancellationToken token)
    {
        for (var i = 0; i < _endpoints.Count; i++)
        {
            var endpoint = _endpoints[i];
            if (!endpoint.Matches(request))
                continue;

            await endpoint.HandleAsync(stream, request, token).ConfigureAwait(false);
            // Only one endpoint answers, and returning here keeps the 404 below from also being
            // written.
            return;
        }

        await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", "")
            .ConfigureAwait(false);
    }
}
