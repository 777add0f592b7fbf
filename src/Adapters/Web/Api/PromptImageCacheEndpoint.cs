/*
 * Accepts POSTs and passes the JSON payload to PromptImageCacheService. The HTTP status is always
 * 200; the body carries either a data envelope or a prompt_image_cache_failed error envelope. On
 * failure it logs a debug line with the action, id, path and only the host of any URL, each
 * trimmed and capped at 160 characters.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Adapters.Web.Api.PromptImageCache;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Api
{
    internal sealed class PromptImageCacheEndpoint : ApiEndpointBase
    {
        private const string LogContext = "prompt-image-cache";
        /// <summary>
        /// Each endpoint instance holds its own service instance and reuses it across requests.
        /// </summary>
        private readonly PromptImageCacheService _service = new();

        protected override async Task HandleCoreAsync(System.IO.Stream stream, HttpRequest request, CancellationToken token)
        {
            if (!request.IsPost)
            {
                await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", string.Empty).ConfigureAwait(false);
                return;
            }

            var maxInboundBytes = AppConstantsProvider.Current.WebServer.MaxInboundBytes;
            var body = await HttpRequestBodyReader.ReadAsync(stream, request.Headers, maxInboundBytes, token).ConfigureAwait(false);
            // The payload may be null; it goes to the service as is, and the logging below uses
            // null-conditional access.
            var payload = DeserializeJsonBody<PromptImageCacheRequest>(body);
            var response = await _service.ExecuteAsync(payload, token).ConfigureAwait(false);
            if (!response.Success)
            {
                var action = (payload?.Action ?? string.Empty).Trim();
                var id = TrimForLog(payload?.Id);
                var path = TrimForLog(payload?.Path);
                var urlHost = ResolveUrlHost(payload?.Url);
                LogDebug($"REQUEST failed action='{action}' id='{id}' path='{path}' urlHost='{urlHost}' error='{response.Error ?? "Unknown error."}'");
            }
            // Failures also return 200, so callers must read the envelope to detect errors.
            await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", ToResponseJson(response), "application/json; charset=utf-8")
                .ConfigureAwait(false);
        }

        private static byte[] ToResponseJson(PromptImageCacheActionResult result)
        {
            if (!result.Success)
            {
                return JsonErrorEnvelopeBytes(
                    "prompt_image_cache_failed",
                    result.Error ?? "Unknown error.");
            }

            // Path and FileName are copied when either one is non-blank. Otherwise the data
            // envelope carries an empty response object.
            if (!string.IsNullOrWhiteSpace(result.Path) || !string.IsNullOrWhiteSpace(result.FileName))
            {
                return JsonDataEnvelopeBytes(
                    new PromptImageCacheResponse
                    {
                        Path = result.Path,
                        FileName = result.FileName
                    });
            }

            return JsonDataEnvelopeBytes(new PromptImageCacheResponse());
        }

        private static void LogDebug(string message)
        {
            DebugLogging.TryWriteApi(LogContext, message);
        }

        /// <summary>
        /// Only the host is logged, never the full URL. A blank input logs an empty string, and a
        /// value that is not an absolute URI, such as img.png, logs "invalid".
        /// </summary>
        private static string ResolveUrlHost(string? urlRaw)
        {
            var trimmed = (urlRaw ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return string.Empty;
            }

            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed))
            {
                return "invalid";
            }

            return TrimForLog(parsed.Host);
        }

        /// <summary>
        /// Cuts without any marker. For example, a 200-character value becomes its first 160
        /// characters after trimming.
        /// </summary>
        private static string TrimForLog(string? value, int maxLength = 160)
        {
            var trimmed = (value ?? string.Empty).Trim();
            if (trimmed.Length <= maxLength)
            {
                return trimmed;
            }

            return trimmed.Substring(0, maxLength);
        }
    }
}
