/*
 * Downloads a remote image over HTTP with retries, redirects handled by hand, a size cap and
 * redaction of the caller's credential. DownloadAsync runs up to five attempts of
 * DownloadOnceAsync and retries, with a growing delay, only the errors ShouldRetry accepts.
 * DownloadOnceAsync checks each redirect target with SaveFilesRemotePolicy and sends each hop
 * through SendWithOptionalAuthAsync. That method attaches authorization only for hosts the policy
 * accepts and may try two schemes. URIs, response snippets and exceptions placed in failures and
 * logs go through helpers that replace the supplied credential with "[redacted]".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoBanana.Adapters.Web.Api.SaveFiles
{
    internal sealed class SaveFilesRemoteDownloadClient
    {
        /// <summary>
        /// Redirects followed within one attempt. With this value one attempt sends at most six
        /// requests.
        /// </summary>
        private const int MaxRedirects = 5;
        /// <summary>
        /// Counts the first try, so there are at most four retries.
        /// </summary>
        private const int MaxDownloadAttempts = 5;
        private const int BaseBackoffMs = 500;
        private const int MaxBackoffMs = 12000;
        /// <summary>
        /// Error bodies are read up to 1024 bytes and then shown as at most 240 characters.
        /// </summary>
        private const int MaxErrorSnippetBytes = 1024;
        private const int MaxErrorSnippetChars = 240;
        /// <summary>
        /// Searched for, in any case, inside a 401 or 403 body, to report a separate
        /// location-restricted failure.
        /// </summary>
        private const string LocationRestrictedDetail = "this service is not available in your location";
        private const string LocationRestrictedMessage = "This service is not available in your location.";
        private const string LocationRestrictedFailureKind = "storage_location_restricted";
        /// <summary>
        /// Automatic redirects are off, so DownloadOnceAsync can check each Location against the
        /// policy and choose authorization per host before following it.
        /// </summary>
        private static readonly HttpClient SharedHttp = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false
        });

        private readonly HttpClient _http;
        /// <summary>
        /// The wait between retries receives the computed milliseconds and the token; it defaults
        /// to Task.Delay.
        /// </summary>
        private readonly Func<int, CancellationToken, Task> _delayAsync;

        internal SaveFilesRemoteDownloadClient()
            : this(SharedHttp, DelayAsync)
        {
        }

        /// <summary>
        /// A client built from a handler gets its own HttpClient, while the parameterless
        /// constructor shares one static client.
        /// </summary>
        internal SaveFilesRemoteDownloadClient(HttpMessageHandler handler)
            : this(new HttpClient(handler), DelayAsync)
        {
        }

        internal SaveFilesRemoteDownloadClient(HttpClient http, Func<int, CancellationToken, Task>? delayAsync = null)
        {
            _http = http;
            _delayAsync = delayAsync ?? DelayAsync;
        }

        internal async Task<(byte[] Bytes, string? ContentType)> DownloadAsync(
            Uri uri,
            string authHeader,
            int maxBytes,
            CancellationToken token,
            string? requestId = null)
        {
            // The URI and request id are sanitized once at the start because they appear in logs
            // and failures. The raw uri is still the one requested.
            var sanitizedUri = SanitizeUri(uri, authHeader);
            var normalizedRequestId = SanitizeDiagnosticText(ResolveRequestId(requestId, sanitizedUri), authHeader);
            Exception? lastError = null;

            for (var attempt = 1; attempt <= MaxDownloadAttempts; attempt++)
            {
                try
                {
                    return await DownloadOnceAsync(uri, authHeader, maxBytes, token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ShouldRetry(ex, attempt, token, out var delayMs))
                {
                    // The ShouldRetry filter runs before any handler, so retryable errors on
                    // attempts one to four land here. Each is logged in sanitized form and waited
                    // out before the next attempt.
                    lastError = SanitizeExceptionForDiagnostics(ex, authHeader);
                    LogRetryAttempt(normalizedRequestId, uri, attempt, delayMs, lastError);
                    await _delayAsync(delayMs, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Cancellation by the caller passes through unchanged instead of becoming a
                    // download failure.
                    throw;
                }
                catch (Exception ex)
                {
                    // Failures built in DownloadOnceAsync, including a transient one on the last
                    // attempt, are rethrown as they are. Any other exception is wrapped as
                    // non-transient around a sanitized inner exception.
                    if (ex is SaveFilesRemoteDownloadFailureException sanitized)
                    {
                        throw sanitized;
                    }

                    var safeException = SanitizeExceptionForDiagnostics(ex, authHeader);
                    throw new SaveFilesRemoteDownloadFailureException(
                        safeException.Message,
                        sanitizedUri,
                        transient: false,
                        statusCode: null,
                        responseSnippet: null,
                        innerException: safeException);
                }
            }

            if (lastError is SaveFilesRemoteDownloadFailureException sanitizedLastError)
            {
                throw sanitizedLastError;
            }

            throw new SaveFilesRemoteDownloadFailureException(
                "Image download failed after retry attempts.",
                sanitizedUri,
                transient: true,
                statusCode: null,
                responseSnippet: null,
                innerException: lastError);
        }

        /// <summary>
        /// Performs one attempt: a GET that follows redirects itself. The loop covers redirect
        /// counts 0 to 5, so a sixth redirect response ends it and raises the transient "Too many
        /// redirects" failure against the original URI.
        /// </summary>
        private async Task<(byte[] Bytes, string? ContentType)> DownloadOnceAsync(Uri uri, string authHeader, int maxBytes, CancellationToken token)
        {
            var current = uri;

            for (var redirect = 0; redirect <= MaxRedirects; redirect++)
            {
                HttpResponseMessage response;
                try
                {
                    response = await SendWithOptionalAuthAsync(HttpMethod.Get, current, authHeader, token).ConfigureAwait(false);
                }
                catch (Exception ex) when (RemoteNetworkErrorClassifier.IsSocketAccessDenied(ex))
                {
                    // A socket access denial becomes a non-transient failure carrying firewall
                    // guidance for the host, so it is not retried.
                    var safeException = SanitizeExceptionForDiagnostics(ex, authHeader);
                    throw new SaveFilesRemoteDownloadFailureException(
                        RemoteNetworkErrorClassifier.BuildFirewallGuidanceMessage(current.Host),
                        SanitizeUri(current, authHeader),
                        transient: false,
                        statusCode: null,
                        responseSnippet: null,
                        innerException: safeException);
                }

                // The response is disposed on every path, including the throws below.
                using (response)
                {
                    if (IsRedirectStatusCode(response.StatusCode))
                    {
                        // A redirect without a usable Location is transient, so the whole attempt
                        // may start again from the original URI.
                        if (!TryResolveRedirectUri(current, response, out var redirectUri))
                        {
                            throw new SaveFilesRemoteDownloadFailureException(
                                "Invalid redirect while downloading image.",
                                SanitizeUri(current, authHeader),
                                transient: true,
                                statusCode: response.StatusCode,
                                responseSnippet: await TryReadResponseSnippetAsync(response, authHeader).ConfigureAwait(false));
                        }

                        // A redirect target must pass the same policy as the first URI. A refused
                        // target is not retried.
                        if (!SaveFilesRemotePolicy.IsAllowedRemoteDownloadUri(redirectUri))
                        {
                            throw new SaveFilesRemoteDownloadFailureException(
                                "Redirected image URL is not allowed.",
                                SanitizeUri(current, authHeader),
                                transient: false,
                                statusCode: response.StatusCode,
                                responseSnippet: await TryReadResponseSnippetAsync(response, authHeader).ConfigureAwait(false));
                        }

                        // Authorization for the next hop is chosen again from the new host when
                        // the loop sends it.
                        current = redirectUri;
                        continue;
                    }

                    // A 401 or 403 reaches here only after all authorization candidates have been
                    // tried. A body that mentions the location restriction gets its own message
                    // and failure kind.
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        var snippet = await TryReadResponseSnippetAsync(response, authHeader).ConfigureAwait(false);
                        if (IsLocationRestrictedStorageResponse(snippet))
                        {
                            throw new SaveFilesRemoteDownloadFailureException(
                                LocationRestrictedMessage,
                                SanitizeUri(current, authHeader),
                                transient: false,
                                statusCode: response.StatusCode,
                                responseSnippet: snippet,
                                failureKind: LocationRestrictedFailureKind);
                        }

                        throw new SaveFilesRemoteDownloadFailureException(
                            BuildFailureMessage($"Unauthorized downloading {SanitizeUri(current, authHeader)}", snippet),
                            SanitizeUri(current, authHeader),
                            transient: false,
                            statusCode: response.StatusCode,
                            responseSnippet: snippet);
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        // Only 408, 429, 500, 502, 503 and 504 are transient, so a 404, for
                        // example, fails without a retry.
                        var transient = IsTransientStatusCode(response.StatusCode);
                        var snippet = await TryReadResponseSnippetAsync(response, authHeader).ConfigureAwait(false);
                        throw new SaveFilesRemoteDownloadFailureException(
                            BuildFailureMessage($"HTTP {(int)response.StatusCode} while downloading {SanitizeUri(current, authHeader)}", snippet),
                            SanitizeUri(current, authHeader),
                            transient,
                            response.StatusCode,
                            snippet);
                    }

                    // Only the media type is kept, without parameters. The body is read through
                    // HttpContentDownloadLimiter with maxBytes and the "Image too large." message.
                    var contentType = response.Content.Headers.ContentType?.MediaType;
                    var bytes = await HttpContentDownloadLimiter.ReadAllBytesAsync(response.Content, maxBytes, "Image too large.", token).ConfigureAwait(false);
                    return (bytes, contentType);
                }
            }

            throw new SaveFilesRemoteDownloadFailureException(
                "Too many redirects while downloading image.",
                SanitizeUri(uri, authHeader),
                transient: true,
                statusCode: null,
                responseSnippet: null);
        }

        /// <summary>
        /// Tries the authorization candidates in order and returns the first response that is not
        /// 401 or 403. The last candidate's response is returned whatever its status, and earlier
        /// rejected responses are disposed. With no candidates, one request goes out without the
        /// header.
        /// </summary>
        private async Task<HttpResponseMessage> SendWithOptionalAuthAsync(HttpMethod method, Uri requestUri, string authHeader, CancellationToken token)
        {
            var candidates = BuildAuthorizationCandidates(requestUri, authHeader);
            if (candidates.Count == 0)
            {
                return await SendAsync(method, requestUri, null, token).ConfigureAwait(false);
            }

            for (var index = 0; index < candidates.Count; index++)
            {
                var response = await SendAsync(method, requestUri, candidates[index], token).ConfigureAwait(false);
                if (index == candidates.Count - 1 ||
                    (response.StatusCode != HttpStatusCode.Unauthorized &&
                     response.StatusCode != HttpStatusCode.Forbidden))
                {
                    return response;
                }

                response.Dispose();
            }

            throw new InvalidOperationException("Authorization candidate selection did not produce a request.");
        }

        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, Uri requestUri, string? authorization, CancellationToken token)
        {
            using var request = new HttpRequestMessage(method, requestUri);
            if (!string.IsNullOrWhiteSpace(authorization))
            {
                // TryAddWithoutValidation sends the value as given, whatever scheme it names.
                request.Headers.TryAddWithoutValidation("Authorization", authorization);
            }

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed later
            // under the size limit instead of being buffered here.
            return await _http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                token).ConfigureAwait(false);
        }

        /// <summary>
        /// Gives no candidates unless a header was supplied and SaveFilesRemotePolicy both allows
        /// the URI and accepts its host for authorization. This runs for every request, so a
        /// redirect to another host can lose the header.
        /// </summary>
        internal static IReadOnlyList<string> BuildAuthorizationCandidates(Uri uri, string? authHeader)
        {
            if (uri is null ||
                string.IsNullOrWhiteSpace(authHeader) ||
                !SaveFilesRemotePolicy.IsAllowedRemoteDownloadUri(uri) ||
                !SaveFilesRemotePolicy.IsTrustedAuthHost(uri.Host))
            {
                return Array.Empty<string>();
            }

            var supplied = authHeader.Trim();
            if (!AuthenticationHeaderValue.TryParse(supplied, out var authentication) ||
                !string.Equals(authentication.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(authentication.Parameter))
            {
                // A header that does not parse as a Bearer credential with a value is sent once,
                // exactly as supplied.
                return new[] { supplied };
            }

            // A Bearer token is offered under both the "Bearer" and "Firebase" schemes. For
            // "Bearer abc", firebasestorage.googleapis.com gets "Firebase abc" first and other
            // hosts get "Bearer abc" first.
            var token = authentication.Parameter.Trim();
            var bearer = "Bearer " + token;
            var firebase = "Firebase " + token;
            return string.Equals(uri.Host, "firebasestorage.googleapis.com", StringComparison.OrdinalIgnoreCase)
                ? new[] { firebase, bearer }
                : new[] { bearer, firebase };
        }

        /// <summary>
        /// Handles 301, 302, 303, 307 and 308. Every hop is still sent as GET.
        /// </summary>
        private static bool IsRedirectStatusCode(HttpStatusCode statusCode)
        {
            return statusCode == HttpStatusCode.Moved ||
                   statusCode == HttpStatusCode.Found ||
                   statusCode == HttpStatusCode.RedirectMethod ||
                   statusCode == HttpStatusCode.RedirectKeepVerb ||
                   statusCode == HttpStatusCode.PermanentRedirect;
        }

        private static bool TryResolveRedirectUri(Uri current, HttpResponseMessage response, out Uri? redirectUri)
        {
            redirectUri = null;

            var location = response.Headers.Location;
            if (location is null)
            {
                return false;
            }

            // A relative Location is resolved against the URI that returned it, so a path-only
            // value keeps the current scheme and host.
            if (!location.IsAbsoluteUri)
            {
                location = new Uri(current, location);
            }

            if (location is null)
            {
                return false;
            }

            if (!location.IsAbsoluteUri)
            {
                return false;
            }

            redirectUri = location;
            return true;
        }

        /// <summary>
        /// Nothing is retried on the last attempt or after cancellation, and socket access denial
        /// never is. Failure exceptions follow their Transient flag. HttpRequestException is
        /// retried, and so is a TaskCanceledException without caller cancellation, such as an
        /// HttpClient timeout.
        /// </summary>
        private static bool ShouldRetry(Exception error, int attempt, CancellationToken token, out int delayMs)
        {
            delayMs = 0;
            if (attempt >= MaxDownloadAttempts || token.IsCancellationRequested)
            {
                return false;
            }

            if (RemoteNetworkErrorClassifier.IsSocketAccessDenied(error))
            {
                return false;
            }

            if (error is SaveFilesRemoteDownloadFailureException failure)
            {
                if (!failure.Transient)
                {
                    return false;
                }

                delayMs = ComputeRetryDelayMs(attempt);
                return true;
            }

            if (error is HttpRequestException)
            {
                delayMs = ComputeRetryDelayMs(attempt);
                return true;
            }

            if (error is TaskCanceledException && !token.IsCancellationRequested)
            {
                delayMs = ComputeRetryDelayMs(attempt);
                return true;
            }

            return false;
        }

        private static bool IsTransientStatusCode(HttpStatusCode statusCode)
        {
            return statusCode == HttpStatusCode.RequestTimeout ||
                   statusCode == HttpStatusCode.TooManyRequests ||
                   statusCode == HttpStatusCode.InternalServerError ||
                   statusCode == HttpStatusCode.BadGateway ||
                   statusCode == HttpStatusCode.ServiceUnavailable ||
                   statusCode == HttpStatusCode.GatewayTimeout;
        }

        /// <summary>
        /// The base doubles from 500 ms each attempt, plus 0 to 199 ms of jitter, capped at 12000.
        /// Attempts 1 to 4 give 500, 1000, 2000 and 4000 ms before jitter.
        /// </summary>
        private static int ComputeRetryDelayMs(int attempt)
        {
            var exponential = BaseBackoffMs * (int)Math.Pow(2, Math.Max(0, attempt - 1));
            var jitter = NextJitter(0, 200);
            return Math.Min(MaxBackoffMs, exponential + jitter);
        }

        private static int NextJitter(int minValue, int maxValue)
        {
            return Random.Shared.Next(minValue, maxValue);
        }

        private static Task DelayAsync(int milliseconds, CancellationToken token)
        {
            return Task.Delay(milliseconds, token);
        }

        /// <summary>
        /// Uses a supplied id that is not blank. Otherwise it takes the name after "images/" in the
        /// unescaped URI, cut at the next slash, the query and the first dot. For example,
        /// "/o/images%2Fabc123.png" gives "abc123". It returns null when the marker is missing or
        /// nothing is left.
        /// </summary>
        private static string? ResolveRequestId(string? requestId, Uri uri)
        {
            var normalized = (requestId ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }

            var absolute = Uri.UnescapeDataString(uri.AbsoluteUri);
            var marker = "images/";
            var markerIndex = absolute.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex < 0)
            {
                return null;
            }

            var tail = absolute.Substring(markerIndex + marker.Length);
            var nextSegment = tail.IndexOf('/');
            if (nextSegment >= 0)
            {
                tail = tail.Substring(0, nextSegment);
            }

            var queryIndex = tail.IndexOf('?');
            if (queryIndex >= 0)
            {
                tail = tail.Substring(0, queryIndex);
            }

            var extensionIndex = tail.IndexOf('.');
            if (extensionIndex > 0)
            {
                tail = tail.Substring(0, extensionIndex);
            }

            var candidate = tail.Trim();
            return string.IsNullOrWhiteSpace(candidate) ? null : candidate;
        }

        /// <summary>
        /// Writes to the console only the host and the already sanitized error message. Status is
        /// "n/a" unless the error is a failure that has a status code.
        /// </summary>
        private static void LogRetryAttempt(string? requestId, Uri uri, int attempt, int delayMs, Exception error)
        {
            var status = error is SaveFilesRemoteDownloadFailureException failure && failure.StatusCode.HasValue
                ? ((int)failure.StatusCode.Value).ToString()
                : "n/a";
            Console.WriteLine(
                $"RhinoBanana: download retry requestId={requestId ?? "unknown"} host={uri.Host} attempt={attempt}/{MaxDownloadAttempts} delayMs={delayMs} status={status} error={error.Message}");
        }

        private static string BuildFailureMessage(string baseMessage, string? responseSnippet)
        {
            return string.IsNullOrWhiteSpace(responseSnippet)
                ? baseMessage
                : $"{baseMessage}. Response: {responseSnippet}";
        }

        private static bool IsLocationRestrictedStorageResponse(string? responseSnippet)
        {
            return !string.IsNullOrWhiteSpace(responseSnippet) &&
                   responseSnippet!.IndexOf(LocationRestrictedDetail, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Reads up to 1024 bytes of an error body as UTF-8, then normalizes and redacts them. A
        /// missing or empty body, or any error while reading, gives null, so building a failure
        /// never throws here.
        /// </summary>
        private static async Task<string?> TryReadResponseSnippetAsync(HttpResponseMessage response, string authHeader)
        {
            try
            {
                if (response.Content is null)
                {
                    return null;
                }

                await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                var (bytes, wasTruncated) = await ReadBoundedSnippetBytesAsync(stream, MaxErrorSnippetBytes).ConfigureAwait(false);
                if (bytes.Length == 0)
                {
                    return null;
                }

                var text = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                return NormalizeResponseSnippet(text, authHeader, wasTruncated);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads until the limit or the end of the stream. A full buffer triggers one more byte
        /// read to learn whether the body was cut, which later decides whether a partial credential
        /// at the end is redacted.
        /// </summary>
        private static async Task<(byte[] Bytes, bool WasTruncated)> ReadBoundedSnippetBytesAsync(Stream stream, int limit)
        {
            var buffer = new byte[limit];
            var total = 0;

            while (total < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer, total, buffer.Length - total).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                total += read;
            }

            if (total == buffer.Length)
            {
                var probe = new byte[1];
                var bytesRead = await stream.ReadAsync(probe, 0, probe.Length).ConfigureAwait(false);
                return (buffer, bytesRead > 0);
            }

            var bytes = new byte[total];
            Buffer.BlockCopy(buffer, 0, bytes, 0, total);
            return (bytes, false);
        }

        private static string? NormalizeResponseSnippet(string? value, string authHeader, bool wasTruncated)
        {
            var normalized = (value ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return null;
            }

            // Compress whitespace for readability.
            var whitespaceNormalized = string.Join(" ", normalized.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
            if (whitespaceNormalized.Length == 0)
            {
                return null;
            }

            // Redaction runs before the 240-character cut, so the full normalized text is checked
            // for the credential.
            var redacted = RedactSnippetCredential(whitespaceNormalized, authHeader, wasTruncated);
            if (redacted.Length > MaxErrorSnippetChars)
            {
                return redacted.Substring(0, MaxErrorSnippetChars) + "…";
            }

            return redacted;
        }

        /// <summary>
        /// Replaces the whole header text and then its bare credential. "Bearer abc" replaces
        /// "Bearer abc" and then "abc".
        /// </summary>
        private static string RedactCredential(string value, string authHeader)
        {
            var sanitized = value;
            var supplied = (authHeader ?? string.Empty).Trim();
            if (supplied.Length == 0)
            {
                return sanitized;
            }

            sanitized = sanitized.Replace(supplied, "[redacted]");

            var authorizationCredential = GetAuthorizationCredential(supplied);
            if (authorizationCredential.Length > 0)
            {
                sanitized = sanitized.Replace(authorizationCredential, "[redacted]");
            }

            return sanitized;
        }

        /// <summary>
        /// Rebuilds the URI from scheme, host, port and path only, so query, fragment and user info
        /// are dropped. The path becomes "/[redacted]" when the credential appears in it raw or
        /// percent-decoded. Port -1 makes UriBuilder leave out a default port.
        /// </summary>
        private static Uri SanitizeUri(Uri uri, string authHeader)
        {
            var supplied = (authHeader ?? string.Empty).Trim();
            var credential = GetAuthorizationCredential(supplied);
            var path = credential.Length > 0 && UriComponentContainsCredential(uri.AbsolutePath, credential)
                ? "/[redacted]"
                : uri.AbsolutePath;

            return new UriBuilder(uri.Scheme, uri.Host, uri.IsDefaultPort ? -1 : uri.Port)
            {
                Path = path
            }.Uri;
        }

        /// <summary>
        /// "Bearer abc" gives "abc". Text that does not parse, or has no parameter, is returned
        /// whole, and empty stays empty.
        /// </summary>
        private static string GetAuthorizationCredential(string supplied)
        {
            return AuthenticationHeaderValue.TryParse(supplied, out var authentication) &&
                   !string.IsNullOrWhiteSpace(authentication.Parameter)
                ? authentication.Parameter.Trim()
                : supplied;
        }

        /// <summary>
        /// A snippet cut at its byte limit may end with the start of a credential that full matches
        /// miss. This finds the earliest position from which the rest of the text is a credential
        /// prefix and replaces everything from there. The search starts three characters per
        /// credential character plus two back from the end, because percent-encoding can triple
        /// each character.
        /// </summary>
        private static string RedactTrailingCredentialPrefix(string value, string credential)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(credential))
            {
                return value;
            }

            for (var candidate = Math.Max(0, value.Length - credential.Length * 3 - 2); candidate < value.Length; candidate++)
            {
                if (IsCredentialPrefixAtEnd(value, candidate, credential))
                {
                    return value.Substring(0, candidate) + "[redacted]";
                }
            }

            return value;
        }

        /// <summary>
        /// Matches each credential character literally or as its %XX form in any case, and a
        /// cut-off escape at the end counts if it begins the expected one. It returns true only
        /// when the text runs out after at least one matched character. With credential "abc", text
        /// ending "=ab" matches but "=abcx" does not. A credential character above 127 never
        /// matches an escape.
        /// </summary>
        private static bool IsCredentialPrefixAtEnd(string value, int sourceIndex, string credential)
        {
            var credentialIndex = 0;
            while (sourceIndex < value.Length && credentialIndex < credential.Length)
            {
                if (value[sourceIndex] != '%')
                {
                    if (value[sourceIndex] != credential[credentialIndex])
                    {
                        return false;
                    }

                    sourceIndex++;
                    credentialIndex++;
                    continue;
                }

                if (credential[credentialIndex] > 127)
                {
                    return false;
                }

                var encoded = "%" + ((int)credential[credentialIndex]).ToString("X2");
                if (value.Length - sourceIndex < encoded.Length)
                {
                    return encoded.StartsWith(value.Substring(sourceIndex), StringComparison.OrdinalIgnoreCase);
                }

                if (!value.Substring(sourceIndex, encoded.Length).Equals(encoded, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                sourceIndex += encoded.Length;
                credentialIndex++;
            }

            return sourceIndex == value.Length && credentialIndex > 0;
        }

        /// <summary>
        /// Only snippets marked as truncated get the trailing-prefix pass.
        /// </summary>
        private static string RedactSnippetCredential(string value, string authHeader, bool wasTruncated)
        {
            var supplied = (authHeader ?? string.Empty).Trim();
            var credential = GetAuthorizationCredential(supplied);
            var sanitized = SanitizeDiagnosticText(value, authHeader) ?? string.Empty;
            if (!wasTruncated || credential.Length == 0)
            {
                return sanitized;
            }

            return RedactTrailingCredentialPrefix(sanitized, credential);
        }

        /// <summary>
        /// Checks both the raw text and its percent-decoded form. Text that cannot be unescaped
        /// counts as not containing the credential.
        /// </summary>
        private static bool UriComponentContainsCredential(string component, string credential)
        {
            if (component.IndexOf(credential, StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            try
            {
                return Uri.UnescapeDataString(component).IndexOf(credential, StringComparison.Ordinal) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Text containing the credential, raw or decoded, is replaced entirely by "[redacted]"
        /// rather than edited. Other text goes through RedactCredential, and null stays null.
        /// </summary>
        private static string? SanitizeDiagnosticText(string? value, string authHeader)
        {
            if (value is null)
            {
                return null;
            }

            var supplied = (authHeader ?? string.Empty).Trim();
            var credential = GetAuthorizationCredential(supplied);
            if (credential.Length > 0 && UriComponentContainsCredential(value, credential))
            {
                return "[redacted]";
            }

            return RedactCredential(value, authHeader);
        }

        /// <summary>
        /// With a credential supplied, only a failure approved by IsSanitizedInternalFailure is
        /// kept. Anything else becomes a plain InvalidOperationException with just the sanitized
        /// message, losing type, stack trace and inner exceptions. With no credential, the original
        /// is kept unless sanitizing its full text would change it.
        /// </summary>
        private static Exception SanitizeExceptionForDiagnostics(Exception error, string authHeader)
        {
            var supplied = (authHeader ?? string.Empty).Trim();
            var credential = GetAuthorizationCredential(supplied);
            if (credential.Length > 0)
            {
                if (error is SaveFilesRemoteDownloadFailureException failure && IsSanitizedInternalFailure(failure, authHeader))
                {
                    return failure;
                }

                return new InvalidOperationException(SanitizeDiagnosticText(error.Message, authHeader));
            }

            var original = error.ToString();
            var sanitized = SanitizeDiagnosticText(original, authHeader);
            return string.Equals(original, sanitized, StringComparison.Ordinal)
                ? error
                : new InvalidOperationException(SanitizeDiagnosticText(error.Message, authHeader));
        }

        /// <summary>
        /// Approves only a failure with no inner exception, no Data entries, an already sanitized
        /// URI, and ToString text that sanitizing leaves unchanged.
        /// </summary>
        private static bool IsSanitizedInternalFailure(
            SaveFilesRemoteDownloadFailureException failure,
            string authHeader)
        {
            return failure.InnerException is null &&
                   failure.Data.Count == 0 &&
                   string.Equals(failure.Uri.AbsoluteUri, SanitizeUri(failure.Uri, authHeader).AbsoluteUri, StringComparison.Ordinal) &&
                   string.Equals(
                       failure.ToString(),
                       SanitizeDiagnosticText(failure.ToString(), authHeader),
                       StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// The download client's failure type. Transient drives ShouldRetry, StatusCode and
    /// ResponseSnippet hold the HTTP details, and FailureKind is set here only for the
    /// location-restricted case.
    /// </summary>
    internal sealed class SaveFilesRemoteDownloadFailureException : InvalidOperationException
    {
        internal SaveFilesRemoteDownloadFailureException(
            string message,
            Uri uri,
            bool transient,
            HttpStatusCode? statusCode,
            string? responseSnippet,
            Exception? innerException = null,
            string? failureKind = null)
            : base(message, innerException)
        {
            Uri = uri;
            Transient = transient;
            StatusCode = statusCode;
            ResponseSnippet = responseSnippet;
            FailureKind = failureKind;
        }

        internal Uri Uri { get; }
        internal bool Transient { get; }
        internal HttpStatusCode? StatusCode { get; }
        internal string? ResponseSnippet { get; }
        internal string? FailureKind { get; }
        /// <summary>
        /// True for 401 and 403 responses only.
        /// </summary>
        internal bool IsAuthFailure => StatusCode == HttpStatusCode.Unauthorized || StatusCode == HttpStatusCode.Forbidden;
    }
}
