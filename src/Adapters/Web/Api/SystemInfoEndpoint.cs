/*
 * Answers GET requests with the host runtime information returned by the injected service, wrapped
 * in a JSON data envelope, and answers any other method with 405 and an empty body.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Domain.Contracts.Generated;

namespace RhinoBanana.Adapters.Web.Api
{
    /// <summary>
    /// HTTP adapter for /api/system-info. Resolves the host environment and emits the
    /// canonical <see cref="HostRuntimeResponse"/> envelope.
    /// </summary>
    internal sealed class SystemInfoEndpoint : ApiEndpointBase
    {
        private readonly IHostRuntimeInfoService _hostRuntimeInfoService;

        internal SystemInfoEndpoint(IHostRuntimeInfoService hostRuntimeInfoService)
        {
            // Rejects a null service when the endpoint is constructed.
            _hostRuntimeInfoService = hostRuntimeInfoService ?? throw new ArgumentNullException(nameof(hostRuntimeInfoService));
        }

        protected override async Task HandleCoreAsync(Stream stream, HttpRequest request, CancellationToken token)
        {
            if (!request.IsGet)
            {
                await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", string.Empty).ConfigureAwait(false);
                return;
            }

            // The request token is passed to the service. Any exception from the lookup is not
            // caught here and propagates out of HandleCoreAsync.
            var payload = await _hostRuntimeInfoService.GetAsync(token).ConfigureAwait(false);
            await WriteJsonDataEnvelopeAsync(stream, 200, "OK", payload).ConfigureAwait(false);
        }
    }
}
