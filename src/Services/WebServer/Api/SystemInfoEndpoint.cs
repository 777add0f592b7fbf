/*
 * Answers GET requests with a small JSON object that describes the operating system and the
 * running Rhino version. HandleAsync rejects other methods, and GetSystemInfoJsonAsync gathers the
 * values inside a Rhino UI-thread callback, passing the serialized bytes back through a
 * TaskCompletionSource; any failure becomes an error response.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Rhino;

namespace RhinoBanana.Services.WebServer.Api
{
    /// <summary>
    /// Returns Rhino and OS version information.
    /// </summary>
    internal sealed class SystemInfoEndpoint : IApiEndpoint
    {
        public bool Matches(HttpRequest request)
        {
            var route = AppConstantsProvider.Current.WebServer.Api.Routes.SystemInfo;
            return string.Equals(request.Path, route, StringComparison.OrdinalIgnoreCase);
        }

        public async Task HandleAsync(System.IO.Stream stream, HttpRequest request, CancellationToken token)
        {
            if (!request.IsGet)
            {
                await HttpResponseWriter
                    .WriteResponseAsync(stream, Constants.Http.StatusMethodNotAllowed, "Method Not Allowed", Constants.Messages.MethodNotAllowed)
                    .ConfigureAwait(false);
                return;
            }

            try
            {
                byte[] json = await GetSystemInfoJsonAsync(token).ConfigureAwait(false);
                await HttpResponseWriter
                    .WriteResponseAsync(stream, Constants.Http.StatusOk, "OK", json, "application/json; charset=utf-8")
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await HttpResponseWriter.WriteErrorAsync(stream, ex).ConfigureAwait(false);
            }
        }

        private static Task<byte[]> GetSystemInfoJsonAsync(CancellationToken token)
        {
            var tcs = new TaskCompletionSource<byte[]>();

            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    // Reply shape: {"os":{"name","version","description"},"rhino":{"version"}}; a
                    // missing Rhino version becomes an empty string.
                    var result = new
                    {
                        os = new
                        {
                            name = GetPlatformName(),
                            version = Environment.OSVersion.Version.ToString(),
                            description = (RuntimeInformation.OSDescription ?? string.Empty).Trim()
                        },
                        rhino = new
                        {
                            version = RhinoApp.Version?.ToString() ?? string.Empty
                        }
                    };

                    string json = JsonSerializer.Serialize(result);
                    tcs.SetResult(Encoding.UTF8.GetBytes(json));
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });

            // WaitAsync lets the request stop waiting when the token is cancelled, but the queued
            // callback still runs and completes the source.
            return tcs.Task.WaitAsync(token);
        }

        /// <summary>
        /// Platforms are tried in the order Windows, macOS, Linux, and anything else reports
        /// "Unknown".
        /// </summary>
        private static string GetPlatformName()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return "Windows";
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return "macOS";
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return "Linux";
            }

            return "Unknown";
        }
    }
}
