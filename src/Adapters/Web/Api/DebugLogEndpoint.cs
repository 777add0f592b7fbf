/*
 * Accepts a POST to /api/debug/log, reads a body capped at 64 KiB or the server-wide inbound limit
 * if that is smaller, deserializes it as a WriteDebugLogRequest and passes the flattened context,
 * message and raw metadata JSON to DebugLogging.TryWriteWebUi. Other paths get 404 and other
 * methods 405. An empty body or a blank message gets a 400 error envelope.
 */
namespace RhinoBanana.Adapters.Web.Api;

using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services;

/// <summary>HTTP endpoint for receiving debug log entries from the Web UI.</summary>
internal sealed class DebugLogEndpoint : ApiEndpointBase
{
  /// <summary>
  /// Upper bound in UTF-16 characters for each normalized field, applied after trimming and newline
  /// replacement.
  /// </summary>
  private const int MaxFieldLength = 2048;

  protected override async Task HandleCoreAsync(Stream stream, HttpRequest request, CancellationToken token)
  {
    if (!string.Equals(request.Path, "/api/debug/log", StringComparison.OrdinalIgnoreCase))
    {
      await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", string.Empty).ConfigureAwait(false);
      return;
    }

    if (!request.IsPost)
    {
      await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", string.Empty).ConfigureAwait(false);
      return;
    }

    var maxInboundBytes = AppConstantsProvider.Current.WebServer.MaxInboundBytes;
    // Debug logs are small; cap even if the global limit is higher.
    var effectiveMax = Math.Min(maxInboundBytes, 64 * 1024);
    var bodyBytes = await HttpRequestBodyReader.ReadAsync(stream, request.Headers, effectiveMax, token).ConfigureAwait(false);
    // Checked before deserializing so that an empty body gets its own missing_body code rather
    // than being reported as missing_message.
    if (bodyBytes.Length == 0)
    {
      await WriteJsonErrorEnvelopeAsync(stream, 400, "Bad Request", "missing_body", "Missing request body.").ConfigureAwait(false);
      return;
    }

    var payload = DeserializeJsonBody<WriteDebugLogRequest>(bodyBytes);
    // payload may be null here; NormalizeText turns a null into an empty string, which then fails
    // the blank check below.
    var message = NormalizeText(payload?.Message);
    if (string.IsNullOrWhiteSpace(message))
    {
      await WriteJsonErrorEnvelopeAsync(stream, 400, "Bad Request", "missing_message", "Missing message.").ConfigureAwait(false);
      return;
    }

    var context = NormalizeText(payload?.Context);
    // Metadata keeps its raw JSON text, flattened to one line and cut at MaxFieldLength like the
    // text fields.
    var metadataJson = NormalizeText(payload?.Metadata?.GetRawText());
    var written = DebugLogging.TryWriteWebUi(context, message, metadataJson);
    // The status is 200 even when written is false, so callers must read Written to learn whether
    // the write succeeded.
    await WriteJsonDataEnvelopeAsync(stream, 200, "OK", new WriteDebugLogResponse { Written = written }).ConfigureAwait(false);
  }

  private static string NormalizeText(string value)
  {
    // Trim runs before the newline replacement, so edge CR/LF are removed and inner ones become
    // spaces, one per character: "\n a\r\nb \n" becomes "a  b".
    var trimmed = (value ?? string.Empty).Trim().Replace("\r", " ").Replace("\n", " ");
    if (trimmed.Length == 0)
    {
      return string.Empty;
    }

    return trimmed.Length > MaxFieldLength ? trimmed.Substring(0, MaxFieldLength) : trimmed;
  }
}
