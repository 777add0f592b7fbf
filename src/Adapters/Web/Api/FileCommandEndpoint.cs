/*
 * Handles one POSTed file command whose kind, open or reveal, is fixed per instance at
 * construction. It reads a FileCommandRequest, takes Path or else File, and passes it to
 * IHostFileCommandService. The HostServiceResult maps to HTTP as follows: success with a value is
 * 200, invalid_path is 400, output_file_not_found is 404 and anything else is 500.
 */
namespace RhinoBanana.Adapters.Web.Api;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services;

/// <summary>Endpoint for open/reveal file commands.</summary>
internal sealed class FileCommandEndpoint : ApiEndpointBase
{
  private readonly IHostFileCommandService _hostFileCommandService;
  /// <summary>
  /// Open selects OpenAsync; any other kind value calls RevealAsync.
  /// </summary>
  private readonly FileCommandKind _kind;

  internal FileCommandEndpoint(IHostFileCommandService hostFileCommandService, FileCommandKind kind)
  {
    _hostFileCommandService = hostFileCommandService ?? throw new ArgumentNullException(nameof(hostFileCommandService));
    _kind = kind;
  }

  protected override async Task HandleCoreAsync(Stream stream, HttpRequest request, CancellationToken token)
  {
    if (!request.IsPost)
    {
      await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", string.Empty).ConfigureAwait(false);
      return;
    }

    var maxInboundBytes = AppConstantsProvider.Current.WebServer.MaxInboundBytes;
    var bodyBytes = await HttpRequestBodyReader.ReadAsync(stream, request.Headers, maxInboundBytes, token).ConfigureAwait(false);
    FileCommandRequest payload = DeserializeJsonBody<FileCommandRequest>(bodyBytes);
    // Path wins over File when both are set: a Path of "" is not null, so File is ignored and the
    // request is rejected as blank.
    var path = (payload?.Path ?? payload?.File ?? string.Empty).Trim();
    if (string.IsNullOrWhiteSpace(path))
    {
      await WriteJsonErrorEnvelopeAsync(stream, 400, "Bad Request", "invalid_path", "Missing file path.").ConfigureAwait(false);
      return;
    }

    HostServiceResult<FileCommandResponse> result;
    if (_kind == FileCommandKind.Open)
    {
      result = await _hostFileCommandService.OpenAsync(path, token).ConfigureAwait(false);
    }
    else
    {
      result = await _hostFileCommandService.RevealAsync(path, token).ConfigureAwait(false);
    }

    if (result.Success && result.Value != null)
    {
      await WriteJsonDataEnvelopeAsync(stream, 200, "OK", result.Value).ConfigureAwait(false);
      return;
    }

    // Status follows the service's error code; a null or unknown code falls to the 500 default.
    var status = result.ErrorCode switch
    {
      "invalid_path" => new { Code = 400, Reason = "Bad Request" },
      "output_file_not_found" => new { Code = 404, Reason = "Not Found" },
      _ => new { Code = 500, Reason = "Internal Server Error" }
    };

    var isOpen = _kind == FileCommandKind.Open;
    // The fallback code and message depend on the command kind and are used only when the service
    // leaves its own blank.
    var errorCode = isOpen ? "open_file_failed" : "reveal_file_failed";
    var errorMessage = isOpen ? "Unable to open file." : "Unable to reveal file.";
    await WriteJsonErrorEnvelopeAsync(
        stream,
        status.Code,
        status.Reason,
        string.IsNullOrWhiteSpace(result.ErrorCode) ? errorCode : result.ErrorCode,
        string.IsNullOrWhiteSpace(result.ErrorMessage) ? errorMessage : result.ErrorMessage)
        .ConfigureAwait(false);
  }
}
