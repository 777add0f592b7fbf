/*
 * Serves two routes backed by an injected IDocumentOutputDirectoryService. On /api/doc/output-dir,
 * GET reads the current output folder and POST sets it from an OutputDir and a Scope.
 * /api/doc/browse-output-dir accepts only POST and passes the Scope to BrowseAsync. Each POST
 * reads its body up to the global inbound limit and hands possibly-null fields to the service,
 * which decides validity. Every service result goes out through WriteServiceResultAsync. Unmatched
 * paths get 404 and wrong methods 405.
 */
namespace RhinoBanana.Adapters.Web.Api;

using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services;

/// <summary>Endpoint for querying, setting and browsing the output folder.</summary>
internal sealed class DocOutputDirEndpoint : ApiEndpointBase
{
  private readonly IDocumentOutputDirectoryService _documentOutputDirectoryService;

  internal DocOutputDirEndpoint(IDocumentOutputDirectoryService documentOutputDirectoryService)
  {
    // Null is rejected at construction so every handler can call the service without checking it.
    _documentOutputDirectoryService = documentOutputDirectoryService ?? throw new ArgumentNullException(nameof(documentOutputDirectoryService));
  }

  protected override async Task HandleCoreAsync(Stream stream, HttpRequest request, CancellationToken token)
  {
    if (string.Equals(request.Path, "/api/doc/output-dir", StringComparison.OrdinalIgnoreCase))
    {
      if (request.IsGet)
      {
        var result = await _documentOutputDirectoryService.GetAsync(token).ConfigureAwait(false);
        await WriteServiceResultAsync(stream, result).ConfigureAwait(false);
        return;
      }

      if (request.IsPost)
      {
        var maxInboundBytes = AppConstantsProvider.Current.WebServer.MaxInboundBytes;
        var bodyBytes = await HttpRequestBodyReader.ReadAsync(
            stream,
            request.Headers,
            maxInboundBytes,
            token).ConfigureAwait(false);

        // There is no empty-body check here; if no payload comes back, OutputDir and Scope both
        // reach SetAsync as null and the service reports the error.
        var payload = ApiEndpointBase.DeserializeJsonBody<SetDocOutputDirRequest>(bodyBytes);
        var result = await _documentOutputDirectoryService.SetAsync(payload?.OutputDir, payload?.Scope, token).ConfigureAwait(false);
        await WriteServiceResultAsync(stream, result).ConfigureAwait(false);
        return;
      }

      await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", string.Empty).ConfigureAwait(false);
      return;
    }

    if (string.Equals(request.Path, "/api/doc/browse-output-dir", StringComparison.OrdinalIgnoreCase))
    {
      if (!request.IsPost)
      {
        await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", string.Empty).ConfigureAwait(false);
        return;
      }

      var maxInboundBytes = AppConstantsProvider.Current.WebServer.MaxInboundBytes;
      var bodyBytes = await HttpRequestBodyReader.ReadAsync(
          stream,
          request.Headers,
          maxInboundBytes,
          token).ConfigureAwait(false);

      // As with the set route, a body that yields no payload sends a null Scope to BrowseAsync.
      BrowseDocOutputDirRequest payload = ApiEndpointBase.DeserializeJsonBody<BrowseDocOutputDirRequest>(bodyBytes);

      var result = await _documentOutputDirectoryService.BrowseAsync(payload?.Scope, token).ConfigureAwait(false);
      await WriteServiceResultAsync(stream, result).ConfigureAwait(false);
      return;
    }

    // Reached for any path other than the two routes above.
    await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", string.Empty).ConfigureAwait(false);
  }

  /// <summary>
  /// A success that carries a non-null Value becomes a 200 data envelope. Everything else becomes a
  /// 400 error envelope, including a success with a null Value. That envelope uses the service's
  /// code and message, or host_service_failed and "Operation failed." when those are blank.
  /// </summary>
  private Task WriteServiceResultAsync<T>(Stream stream, HostServiceResult<T> result)
  {
    if (result.Success && result.Value != null)
    {
      return WriteJsonDataEnvelopeAsync(stream, 200, "OK", result.Value);
    }

    return WriteJsonErrorEnvelopeAsync(
        stream,
        400,
        "Bad Request",
        string.IsNullOrWhiteSpace(result.ErrorCode) ? "host_service_failed" : result.ErrorCode,
        string.IsNullOrWhiteSpace(result.ErrorMessage) ? "Operation failed." : result.ErrorMessage);
  }
}
