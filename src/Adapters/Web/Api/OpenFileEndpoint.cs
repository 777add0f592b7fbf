/*
 * Handles a request asking the host to open a file. Non-POST requests get a bare 405 before any
 * body is read. Otherwise the body is read up to the configured inbound byte limit, a path is
 * taken from the JSON payload, and the path is passed to the file command service. The service
 * result then becomes either a 200 data envelope or a 400/500 error envelope.
 */
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Api;

internal sealed class OpenFileEndpoint : ApiEndpointBase
{
    private readonly IHostFileCommandService _hostFileCommandService;

    internal OpenFileEndpoint(IHostFileCommandService hostFileCommandService)
    {
        _hostFileCommandService = hostFileCommandService ?? throw new ArgumentNullException(nameof(hostFileCommandService));
    }

    protected override async Task HandleCoreAsync(
        Stream stream,
        HttpRequest request,
        CancellationToken token)
    {
        if (!request.IsPost)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", string.Empty).ConfigureAwait(false);
            return;
        }

        var contract = AppConstantsProvider.Current;
        var bodyBytes = await HttpRequestBodyReader.ReadAsync(stream, request.Headers, contract.WebServer.MaxInboundBytes, token).ConfigureAwait(false);
        var payload = DeserializeJsonBody<FileCommandRequest>(bodyBytes);
        // Path takes precedence over File when both are set. A null payload yields an empty
        // string, and trimming makes a whitespace-only path count as missing.
        var path = (payload?.Path ?? payload?.File ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(path))
        {
            await WriteJsonErrorEnvelopeAsync(
                stream,
                400,
                "Bad Request",
                "invalid_path",
                "Missing file path.").ConfigureAwait(false);
            return;
        }

        var result = await _hostFileCommandService.OpenAsync(path, token).ConfigureAwait(false);
        // Success alone is not enough: a successful result with a null Value falls through to the
        // error branch.
        if (result.Success && result.Value is not null)
        {
            await WriteJsonDataEnvelopeAsync(
                stream,
                200,
                "OK",
                result.Value).ConfigureAwait(false);
            return;
        }

        // Only the service code invalid_path is treated as a client fault. Any other code,
        // including none, maps to 500. For example, a null code gives 500 with the code
        // open_file_failed.
        var status = result.ErrorCode == "invalid_path" ? 400 : 500;
        var reason = status == 400 ? "Bad Request" : "Internal Server Error";
        await WriteJsonErrorEnvelopeAsync(
            stream,
            status,
            reason,
            string.IsNullOrWhiteSpace(result.ErrorCode) ? "open_file_failed" : result.ErrorCode!,
            string.IsNullOrWhiteSpace(result.ErrorMessage) ? "Unable to open file." : result.ErrorMessage!).ConfigureAwait(false);
    }
}
