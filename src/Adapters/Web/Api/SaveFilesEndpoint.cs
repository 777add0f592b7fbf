/*
 * Accepts POST requests only. It reads the body up to the configured inbound size limit,
 * deserializes it, and passes the files, prompt title, request id and Authorization header to
 * SaveFilesService. The service result becomes a JSON envelope. A failed save is still sent with
 * HTTP 200, using an error envelope with code save_files_failed instead of an error status.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Adapters.Web.Api.SaveFiles;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Api
{
    /// <summary>
    /// HTTP adapter for /api/save-files. Reads the request body, passes along its Authorization
    /// header, and writes an envelope. The actual image-saving logic lives in
    /// <see cref="SaveFilesService"/> (Adapters.Web.Api.SaveFiles).
    /// </summary>
    internal sealed class SaveFilesEndpoint : ApiEndpointBase
    {
        private readonly SaveFilesService _saveFilesService;

        internal SaveFilesEndpoint(SaveFilesService saveFilesService)
        {
            // A null service is rejected here at construction, so HandleCoreAsync can use the
            // field without checking it.
            _saveFilesService = saveFilesService ?? throw new ArgumentNullException(nameof(saveFilesService));
        }

        protected override async Task HandleCoreAsync(Stream stream, HttpRequest request, CancellationToken token)
        {
            if (!request.IsPost)
            {
                await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", string.Empty).ConfigureAwait(false);
                return;
            }

            // The size limit comes from the application constants and is passed to the body reader
            // together with the request headers.
            int maxInboundBytes = AppConstantsProvider.Current.WebServer.MaxInboundBytes;
            var bodyBytes = await HttpRequestBodyReader.ReadAsync(stream, request.Headers, maxInboundBytes, token).ConfigureAwait(false);
            var requestPayload = DeserializeJsonBody<SaveFilesRequest>(bodyBytes);
            // When the header is absent, null is passed on and the service receives no
            // authorization value.
            string? authHeader = request.Headers.TryGetValue("Authorization", out var auth) ? auth : null;
            // A null payload or a missing Files list reaches the service as a null array, so the
            // service must handle the case where there are no inputs.
            var result = await _saveFilesService.SaveAsync(
                requestPayload?.Files?.ToArray(),
                requestPayload?.PromptTitle,
                requestPayload?.RequestId,
                authHeader,
                token).ConfigureAwait(false);

            if (!result.Success)
            {
                // A blank error from the service is replaced by a fixed message, so the error
                // envelope always carries text. Warnings are attached as extra data only when
                // there is at least one.
                string error = string.IsNullOrWhiteSpace(result.Error) ? "No files could be saved." : result.Error!;
                await WriteJsonErrorEnvelopeAsync(
                    stream,
                    200,
                    "OK",
                    "save_files_failed",
                    error,
                    result.Warnings != null && result.Warnings.Length > 0 ? new { warnings = result.Warnings } : null).ConfigureAwait(false);
                return;
            }

            // A null file list becomes an empty list, while an empty warnings array becomes null
            // rather than an empty list.
            var responsePayload = new RhinoBanana.Domain.Contracts.Generated.SaveFilesResponse
            {
                Files = result.Files == null ? new() : new System.Collections.Generic.List<string>(result.Files),
                Warnings = result.Warnings == null || result.Warnings.Length == 0
                    ? null
                    : new System.Collections.Generic.List<string>(result.Warnings)
            };

            await WriteJsonDataEnvelopeAsync(stream, 200, "OK", responsePayload).ConfigureAwait(false);
        }
    }
}
