/*
 * Serves GET polls for the outcome of a scheduled plugin update. On the Rhino thread it takes the
 * coordinator's pending notification and copies it into a response. Before the response is
 * written, an info incident is recorded when a result was served or the plugin is shutting down.
 * Any exception in the handling path is recorded as a warning incident and then rethrown.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Api
{
    /// <summary>
    /// HTTP adapter for /api/plugin/update-result. Polled after a plugin update is scheduled.
    /// Single-shot consumer: the first call that observes a pending result returns and clears it;
    /// subsequent calls return <c>{hasResult:false}</c>. Logging is emitted only when a result was
    /// actually served or when the request races with host shutdown - idle pre-update polls and
    /// post-consumption polls are silent.
    /// </summary>
    internal sealed class UpdatePluginResultEndpoint : ApiEndpointBase
    {
        /// <summary>
        /// These two values tag every incident this endpoint writes, whether info or warning.
        /// </summary>
        private const string Feature = "plugin-update:result-endpoint";
        private const string OperationId = "getPluginUpdateResult";

        protected override async Task HandleCoreAsync(Stream stream, HttpRequest request, CancellationToken token)
        {
            if (!request.IsGet)
            {
                await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", string.Empty).ConfigureAwait(false);
                return;
            }

            try
            {
                var payload = await ConsumePluginUpdateResultAsync().ConfigureAwait(false);
                // The shutdown flag is read after the consume call finishes, so the incident
                // records the state at that point.
                bool isShuttingDown = PluginLifecycleState.IsShuttingDown;
                // Truth table: no result and not shutting down means no incident, while any
                // result, or any poll during shutdown, means an incident.
                if (ShouldReportDiagnostic(payload.HasResult, isShuttingDown))
                {
                    IncidentSpool.AppendHostIncident(
                        Feature,
                        "info",
                        payload.HasResult
                            ? "Update result endpoint served a pending plugin update result."
                            : "Update result endpoint polled during plugin shutdown.",
                        null,
                        new
                        {
                            hasResult = payload.HasResult,
                            isShuttingDown
                        },
                        null,
                        OperationId);
                }

                // The response is written whether or not an incident was recorded.
                await WriteJsonDataEnvelopeAsync(stream, 200, "OK", payload).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // This catch covers the consume call, the info incident and the response write.
                // The shutdown flag is read again at this point, and the rethrow lets the caller
                // still see the failure.
                IncidentSpool.AppendHostIncident(
                    Feature,
                    "warning",
                    "Update result endpoint failed.",
                    ex,
                    new { isShuttingDown = PluginLifecycleState.IsShuttingDown },
                    null,
                    OperationId);
                throw;
            }
        }

        internal static bool ShouldReportDiagnostic(bool hasResult, bool isShuttingDown)
        {
            return hasResult || isShuttingDown;
        }

        private static Task<UpdatePluginResultResponse> ConsumePluginUpdateResultAsync()
        {
            return RhinoThreadHelper.InvokeOnRhinoThreadAsync(() =>
            {
                // A null notification produces HasResult false with no Result object.
                var notification = PluginUpdateCoordinator.ConsumePendingUpdateNotification();
                if (notification == null)
                    return new UpdatePluginResultResponse { HasResult = false };

                // Success, Message, Error and InstalledVersion are copied one-for-one from the
                // notification into the response item.
                return new UpdatePluginResultResponse
                {
                    HasResult = true,
                    Result = new UpdatePluginResultItem
                    {
                        Success = notification.Success,
                        Message = notification.Message,
                        Error = notification.Error,
                        InstalledVersion = notification.InstalledVersion
                    }
                };
            });
        }
    }
}
