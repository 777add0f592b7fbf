/*
 * Exposes layer overrides over HTTP. GET returns the current snapshot from the injected service.
 * POST reads a size-limited JSON body, passes its overrides and layer hints to the service, and
 * returns the updated state. Both paths share one result writer, which maps service success to a
 * 200 data envelope and anything else to a 400 error envelope; other methods get 405.
 */
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Domain.Contracts.Generated;

namespace RhinoBanana.Adapters.Web.Api;

internal sealed class LayerOverridesEndpoint : ApiEndpointBase
{
    private readonly ILayerOverridesService _layerOverridesService;

    internal LayerOverridesEndpoint(ILayerOverridesService layerOverridesService)
    {
        _layerOverridesService = layerOverridesService ?? throw new ArgumentNullException(nameof(layerOverridesService));
    }

    protected override async Task HandleCoreAsync(Stream stream, HttpRequest request, CancellationToken token)
    {
        if (request.IsGet)
        {
            var snapshot = await _layerOverridesService.GetAsync(token).ConfigureAwait(false);
            await WriteServiceResultAsync(stream, snapshot).ConfigureAwait(false);
            return;
        }

        if (request.IsPost)
        {
            var maxBytes = RhinoBanana.Services.AppConstantsProvider.Current.WebServer.MaxInboundBytes;
            var body = await HttpRequestBodyReader.ReadAsync(stream, request.Headers, maxBytes, token).ConfigureAwait(false);
            var parsedRequest = DeserializeJsonBody<RhinoBanana.Domain.Contracts.Generated.SetLayerOverridesRequest>(body);
            // A body that deserializes to null still reaches SetAsync with both arguments null, so
            // the service decides how empty input is handled.
            var result = await _layerOverridesService.SetAsync(parsedRequest?.Overrides, parsedRequest?.LayerHints, token).ConfigureAwait(false);
            await WriteServiceResultAsync(stream, result).ConfigureAwait(false);
            return;
        }

        await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "").ConfigureAwait(false);
    }

    private Task WriteServiceResultAsync(Stream stream, HostServiceResult<RhinoBanana.Domain.Contracts.Generated.LayerOverridesResponse> result)
    {
        // A successful result with a null Value counts as a failure and falls through to the error
        // envelope with the default code and message.
        if (result.Success && result.Value != null)
            return WriteJsonDataEnvelopeAsync(stream, 200, "OK", result.Value);

        return WriteJsonErrorEnvelopeAsync(
            stream,
            400,
            "Bad Request",
            string.IsNullOrWhiteSpace(result.ErrorCode) ? "layer_overrides_failed" : result.ErrorCode,
            string.IsNullOrWhiteSpace(result.ErrorMessage) ? "Unable to update layer overrides." : result.ErrorMessage);
    }
}
