/*
 * Reports and changes the debug-logging switch exposed by DebugLogging at /api/debug/logging. GET
 * returns the current Enabled flag. POST reads a SetDebugLoggingRequest, applies it through
 * TrySetEnabled and echoes the requested value. Other methods get 405 and other paths 404.
 * Failures use the base class JSON error envelope with the codes missing_body, invalid_request or
 * debug_logging_update_failed.
 */
namespace RhinoBanana.Adapters.Web.Api;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services;

/// <summary>HTTP endpoint for getting and setting the debug logging state.</summary>
internal sealed class DebugLoggingEndpoint : ApiEndpointBase
{
  protected override async Task HandleCoreAsync(Stream stream, HttpRequest request, CancellationToken token)
  {
    if (!string.Equals(request.Path, "/api/debug/logging", StringComparison.OrdinalIgnoreCase))
    {
      await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", string.Empty).ConfigureAwait(false);
      return;
    }

    if (request.IsGet)
    {
      await WriteJsonDataEnvelopeAsync(
          stream,
          200,
          "OK",
          new DebugLoggingResponse { Enabled = DebugLogging.Enabled }).ConfigureAwait(false);
      return;
    }

    if (request.IsPost)
    {
      var maxInboundBytes = AppConstantsProvider.Current.WebServer.MaxInboundBytes;
      var bodyBytes = await HttpRequestBodyReader.ReadAsync(stream, request.Headers, maxInboundBytes, token).ConfigureAwait(false);
      // Deserialization is skipped for an empty body, and the empty check just after still reports
      // missing_body first, so invalid_request only covers a non-empty body that produced no
      // payload.
      var payload = bodyBytes.Length == 0 ? null : DeserializeJsonBody<SetDebugLoggingRequest>(bodyBytes);
      if (bodyBytes.Length == 0)
      {
        await WriteJsonErrorEnvelopeAsync(stream, 400, "Bad Request", "missing_body", "Missing request body.").ConfigureAwait(false);
        return;
      }

      if (payload == null)
      {
        await WriteJsonErrorEnvelopeAsync(stream, 400, "Bad Request", "invalid_request", "Invalid request.").ConfigureAwait(false);
        return;
      }

      var success = DebugLogging.TrySetEnabled(payload.Enabled);
      if (!success)
      {
        await WriteJsonErrorEnvelopeAsync(stream, 500, "Internal Server Error", "debug_logging_update_failed", "Unable to update debug logging.").ConfigureAwait(false);
        return;
      }

      // Echoes payload.Enabled rather than re-reading DebugLogging.Enabled after the successful
      // update.
      await WriteJsonDataEnvelopeAsync(
          stream,
          200,
          "OK",
          new DebugLoggingResponse { Enabled = payload.Enabled }).ConfigureAwait(false);
      return;
    }

    // Reached for any method other than GET or POST on the matched path.
    await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", string.Empty).ConfigureAwait(false);
  }
}
