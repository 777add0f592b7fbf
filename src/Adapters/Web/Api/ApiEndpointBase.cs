/*
 * Shared request pipeline for API endpoints. HandleAsync uses the endpoint's TrustPolicy and the
 * HTTP method to decide whether the request must prove it comes from a local page, and answers 403
 * if it cannot. Otherwise it calls the subclass's HandleCoreAsync. Exceptions, other than
 * cancellation of the caller's token, are logged, recorded in the incident spool and turned into a
 * JSON error envelope whose status depends on the exception type. The static helpers give
 * subclasses one success shape (ApiOkEnvelope) and one error shape (ApiErrorEnvelope), either
 * written to the stream or returned as bytes.
 */
using System;
using RhinoBanana.Adapters.Web.Api;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoBanana.Adapters.Web.Api
{
    internal abstract class ApiEndpointBase : IApiEndpoint
    {
        /// <summary>
        /// The marker header must be present with exactly "1", after trimming, before any other
        /// trust check is consulted.
        /// </summary>
        private const string TrustedRequestHeader = "X-RhinoBanana-Request";
        private const string TrustedRequestValue = "1";
        private const string CorrelationHeader = "X-RhinoBanana-Correlation-Id";

        protected enum TrustedRequestPolicy
        {
            None = 0,
            MutatingMethods = 1,
            Always = 2
        }

        protected abstract Task HandleCoreAsync(Stream stream, HttpRequest request, CancellationToken token);
        /// <summary>
        /// By default only POST, PUT, PATCH and DELETE need the trust check; a subclass can
        /// override this to None or Always.
        /// </summary>
        protected virtual TrustedRequestPolicy TrustPolicy => TrustedRequestPolicy.MutatingMethods;

        public async Task HandleAsync(Stream stream, HttpRequest request, CancellationToken token)
        {
            // Trust is checked before the handler runs, so a rejected request reads no body and
            // gets an empty 403. Cancellation is swallowed, with nothing written, only when this
            // call's token was cancelled. An OperationCanceledException from any other source
            // falls through to the general handler and becomes an error response.
            try
            {
                if (RequiresTrustedRequest(request) && !IsTrustedLocalRequest(request))
                {
                    await HttpResponseWriter.WriteResponseAsync(stream, 403, "Forbidden", string.Empty).ConfigureAwait(false);
                    return;
                }

                await HandleCoreAsync(stream, request, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                await HandleExceptionAsync(stream, request, ex).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Logging and the spool write sit inside a catch-all, so a failure there still lets the
        /// client receive the error envelope. The client sees only the mapped fixed message. The
        /// exception text goes only to the Rhino command line and the spool.
        /// </summary>
        protected virtual Task HandleExceptionAsync(Stream stream, HttpRequest request, Exception ex)
        {
            try
            {
                Rhino.RhinoApp.WriteLine($"RhinoBanana: API error {request.Method} {request.RawPath}: {ex}");
                IncidentSpool.AppendHostException(
                    "api:unhandled-exception",
                    request.RawPath,
                    ResolveCorrelationId(request),
                    ex,
                    new
                    {
                        method = request.Method,
                        path = request.Path,
                        rawPath = request.RawPath
                    });
            }
            catch
            {
            }

            var mapped = MapException(ex);
            return WriteJsonErrorEnvelopeAsync(stream, mapped.Status, mapped.Reason, mapped.Code, mapped.Message);
        }

        /// <summary>
        /// Serializes with default JsonSerializer options, so property names follow the payload's
        /// own names or attributes.
        /// </summary>
        protected static Task WriteJsonResponseAsync(Stream stream, int status, string reason, object payload)
        {
            string json = JsonSerializer.Serialize(payload);
            byte[] bodyBytes = Encoding.UTF8.GetBytes(json);
            return HttpResponseWriter.WriteResponseAsync(stream, status, reason, bodyBytes, "application/json; charset=utf-8");
        }

        internal static Task WriteJsonDataEnvelopeAsync<T>(Stream stream, int status, string reason, T data)
        {
            return WriteJsonResponseAsync(stream, status, reason, new ApiOkEnvelope<T>
            {
                Data = data
            });
        }

        internal static Task WriteJsonErrorEnvelopeAsync(Stream stream, int status, string reason,
            string code, string message, object details = null)
        {
            // A blank code or message becomes "request_failed" or "Request failed.", and any other
            // value is trimmed. Details are converted to a JsonElement, so an object of any shape
            // can be embedded.
            return WriteJsonResponseAsync(stream, status, reason, new ApiErrorEnvelope
            {
                Error = new ApiError
                {
                    Code = string.IsNullOrWhiteSpace(code) ? "request_failed" : code.Trim(),
                    Message = string.IsNullOrWhiteSpace(message) ? "Request failed." : message.Trim(),
                    Details = details != null ? JsonSerializer.SerializeToElement(details) : null
                }
            });
        }

        /// <summary>
        /// Builds the same envelope as WriteJsonDataEnvelopeAsync, but returns it as UTF-8 bytes
        /// instead of writing it to a stream.
        /// </summary>
        protected static byte[] JsonDataEnvelopeBytes<T>(T data)
        {
            return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new ApiOkEnvelope<T>
            {
                Data = data
            }));
        }

        /// <summary>
        /// Applies the same defaults and trimming as WriteJsonErrorEnvelopeAsync.
        /// </summary>
        protected static byte[] JsonErrorEnvelopeBytes(string code, string message, object details = null)
        {
            return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new ApiErrorEnvelope
            {
                Error = new ApiError
                {
                    Code = string.IsNullOrWhiteSpace(code) ? "request_failed" : code.Trim(),
                    Message = string.IsNullOrWhiteSpace(message) ? "Request failed." : message.Trim(),
                    Details = details != null ? JsonSerializer.SerializeToElement(details) : null
                }
            }));
        }

        /// <summary>
        /// Null or empty input returns default(T) without parsing. Property names match
        /// case-insensitively, so "incidentIds" binds to IncidentIds. Malformed JSON throws
        /// JsonException, which MapException turns into a 400.
        /// </summary>
        protected static T DeserializeJsonBody<T>(byte[] bodyBytes)
        {
            if (bodyBytes == null || bodyBytes.Length == 0)
            {
                return default(T);
            }

            return JsonSerializer.Deserialize<T>(bodyBytes, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }

        /// <summary>
        /// Any policy value other than None or Always, including MutatingMethods, falls back to the
        /// method check.
        /// </summary>
        private bool RequiresTrustedRequest(HttpRequest request)
        {
            switch (TrustPolicy)
            {
                case TrustedRequestPolicy.None:
                    return false;
                case TrustedRequestPolicy.Always:
                    return true;
                default:
                    return IsMutatingMethod(request);
            }
        }

        private static bool IsMutatingMethod(HttpRequest request)
        {
            if (request == null)
            {
                return false;
            }

            // Case and surrounding spaces are ignored, so " post" counts as mutating. GET, HEAD,
            // OPTIONS and any other method need no trust.
            string method = (request.Method ?? string.Empty).Trim();
            if (method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (method.Equals("PUT", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (method.Equals("PATCH", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (method.Equals("DELETE", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        protected static bool IsTrustedLocalRequest(HttpRequest request)
        {
            if (request == null)
            {
                return false;
            }

            if (!HasTrustedRequestMarker(request))
            {
                return false;
            }

            string secFetchSite;
            if (request.Headers.TryGetValue("Sec-Fetch-Site", out secFetchSite))
            {
                if ((secFetchSite ?? string.Empty).Trim().Equals("cross-site", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            bool hasOrigin = request.Headers.TryGetValue("Origin", out var origin) && !string.IsNullOrWhiteSpace(origin);
            if (hasOrigin && !IsLoopbackOrigin(origin))
            {
                return false;
            }

            bool hasReferer = request.Headers.TryGetValue("Referer", out var referer) && !string.IsNullOrWhiteSpace(referer);
            if (hasReferer && !IsLoopbackOrigin(referer))
            {
                return false;
            }

            if (hasOrigin || hasReferer)
            {
                return true;
            }

            // Reached only when neither Origin nor Referer is set; a cross-site value was already
            // rejected above.
            if (request.Headers.TryGetValue("Sec-Fetch-Site", out secFetchSite))
            {
                string fetchSite = (secFetchSite ?? string.Empty).Trim();
                return fetchSite.Equals("same-origin", StringComparison.OrdinalIgnoreCase) ||
                       fetchSite.Equals("same-site", StringComparison.OrdinalIgnoreCase) ||
                       fetchSite.Equals("none", StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        private static bool HasTrustedRequestMarker(HttpRequest request)
        {
            string marker;
            if (!request.Headers.TryGetValue(TrustedRequestHeader, out marker))
            {
                return false;
            }

            return string.Equals((marker ?? string.Empty).Trim(), TrustedRequestValue, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns null when the header is absent or leaves no usable characters, so the spool gets
        /// null rather than an empty id.
        /// </summary>
        protected static string ResolveCorrelationId(HttpRequest request)
        {
            if (request == null)
            {
                return null;
            }

            string value;
            if (!request.Headers.TryGetValue(CorrelationHeader, out value))
            {
                return null;
            }

            string trimmed = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return null;
            }

            // Keeps only letters, digits, '-', '_' and ':'. For example, " req/42 abc " trims to
            // "req/42 abc" and becomes "req42abc". A longer result is cut to its first 128
            // characters.
            var builder = new StringBuilder(trimmed.Length);
            foreach (char c in trimmed)
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ':')
                {
                    builder.Append(c);
                }
            }

            if (builder.Length == 0)
            {
                return null;
            }

            return builder.Length <= 128 ? builder.ToString() : builder.ToString(0, 128);
        }

        private static bool IsLoopbackOrigin(string value)
        {
            if (!Uri.TryCreate((value ?? string.Empty).Trim(), UriKind.Absolute, out var uri))
            {
                return false;
            }

            string host = (uri.Host ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return host.Equals("127.0.0.1", StringComparison.Ordinal) ||
                   host.Equals("::1", StringComparison.Ordinal) ||
                   host.Equals("[::1]", StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks run top to bottom and the first match wins. Derived types such as
        /// ArgumentNullException map with their base type, and any unlisted type gives 500.
        /// Messages are fixed strings, so exception text never reaches the response.
        /// </summary>
        private static (int Status, string Reason, string Code, string Message) MapException(Exception ex)
        {
            if (ex is ArgumentException || ex is FormatException || ex is JsonException ||
                ex is InvalidDataException || ex is PathTooLongException)
            {
                return (400, "Bad Request", "bad_request", "Invalid request.");
            }

            if (ex is UnauthorizedAccessException)
            {
                return (403, "Forbidden", "forbidden", "Forbidden.");
            }

            if (ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                return (404, "Not Found", "not_found", "Not found.");
            }

            if (ex is NotSupportedException)
            {
                return (415, "Unsupported Media Type", "unsupported_media_type", "Unsupported media type.");
            }

            if (ex is System.Net.Http.HttpRequestException)
            {
                return (502, "Bad Gateway", "bad_gateway", "Upstream request failed.");
            }

            return (500, "Internal Server Error", "internal_server_error", "Internal server error.");
        }
    }
}
