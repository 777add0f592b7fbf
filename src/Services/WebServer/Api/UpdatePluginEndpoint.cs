/*
 * Answers a POST by running Rhino's Package Manager command for this plug-in on the UI thread,
 * then replies with JSON saying whether the command ran. No body is read, and the cancellation
 * token is not passed on, so once queued the command runs regardless.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Rhino;

namespace RhinoBanana.Services.WebServer.Api
{
    /// <summary>
    /// Launches Rhino's Package Manager to install/update RhinoBanana.
    /// </summary>
    internal sealed class UpdatePluginEndpoint : IApiEndpoint
    {
        /// <summary>
        /// The leading "-_" runs the command-line form of the command under its English name, and
        /// the words after it are fed to the command as input.
        /// </summary>
        private const string PackageManagerCommand = "-_PackageManager s rhinobanana";

        public bool Matches(HttpRequest request)
        {
            var route = AppConstantsProvider.Current.WebServer.Api.Routes.UpdatePlugin;
            return string.Equals(request.Path, route, StringComparison.OrdinalIgnoreCase);
        }

        public async Task HandleAsync(System.IO.Stream stream, HttpRequest request, CancellationToken token)
        {
            if (!request.IsPost)
            {
                await HttpResponseWriter
                    .WriteResponseAsync(stream, Constants.Http.StatusMethodNotAllowed, "Method Not Allowed", Constants.Messages.MethodNotAllowed)
                    .ConfigureAwait(false);
                return;
            }

            try
            {
                byte[] json = await LaunchPackageManagerJsonAsync().ConfigureAwait(false);
                await HttpResponseWriter
                    .WriteResponseAsync(stream, Constants.Http.StatusOk, "OK", json, "application/json; charset=utf-8")
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await HttpResponseWriter.WriteErrorAsync(stream, ex).ConfigureAwait(false);
            }
        }

        private static Task<byte[]> LaunchPackageManagerJsonAsync()
        {
            var tcs = new TaskCompletionSource<byte[]>();

            RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    // A false result from RunScript still gives a 200 reply, with ok false and an
                    // error message, while an exception goes to WriteErrorAsync instead.
                    bool opened = RhinoApp.RunScript(PackageManagerCommand, echo: false);

                    string json = opened
                        ? System.Text.Json.JsonSerializer.Serialize(new { ok = true })
                        : System.Text.Json.JsonSerializer.Serialize(new
                        {
                            ok = false,
                            error = "Failed to launch the Package Manager."
                        });

                    tcs.SetResult(System.Text.Encoding.UTF8.GetBytes(json));
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });

            // The task completes only after the UI callback has run.
            return tcs.Task;
        }
    }
}
