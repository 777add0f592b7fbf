/*
 * Handles POST requests that ask to schedule a plugin update, optionally with a JSON body naming
 * the trigger. The checks run in order: HTTP method, body parsing, then trigger name, and each
 * failure writes its own response and returns. Scheduling goes through PluginUpdateCoordinator on
 * the Rhino thread, and its error text or result fields are turned into a 500 error or a 200 data
 * envelope.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Api
{
    /// <summary>
    /// HTTP adapter for /api/plugin/update. Schedules a plugin self-update on the Rhino main
    /// thread, then writes the schedule result envelope. The actual update work is owned by
    /// <see cref="PluginUpdateCoordinator"/>.
    /// </summary>
    internal sealed class UpdatePluginEndpoint : ApiEndpointBase
    {
        protected override async Task HandleCoreAsync(Stream stream, HttpRequest request, CancellationToken token)
        {
            if (!request.IsPost)
            {
                await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", string.Empty).ConfigureAwait(false);
                return;
            }

            int maxInboundBytes = AppConstantsProvider.Current.WebServer.MaxInboundBytes;
            // The body is read under the same configured inbound limit that other endpoints use.
            var bodyBytes = await HttpRequestBodyReader.ReadAsync(stream, request.Headers, maxInboundBytes, token).ConfigureAwait(false);
            SchedulePluginUpdateRequest? payload = null;
            // An empty body is valid: parsing is skipped, payload stays null, and
            // TryResolveScheduleTrigger then maps it to a manual update.
            if (bodyBytes.Length > 0)
            {
                try
                {
                    // Only JsonException is turned into a 400 here; any other exception from
                    // deserialization propagates.
                    payload = DeserializeJsonBody<SchedulePluginUpdateRequest>(bodyBytes);
                }
                catch (JsonException)
                {
                    await WriteJsonErrorEnvelopeAsync(stream, 400, "Bad Request", "invalid_request", "Invalid request.").ConfigureAwait(false);
                    return;
                }

                // A non-empty body that deserializes to null, such as the JSON literal null, gets
                // the same 400 as malformed JSON.
                if (payload is null)
                {
                    await WriteJsonErrorEnvelopeAsync(stream, 400, "Bad Request", "invalid_request", "Invalid request.").ConfigureAwait(false);
                    return;
                }
            }

            // A trigger name that is present but not recognized gets its own error code, separate
            // from the invalid-body errors above.
            if (!TryResolveScheduleTrigger(payload, out var trigger))
            {
                await WriteJsonErrorEnvelopeAsync(stream, 400, "Bad Request", "invalid_update_trigger", "Invalid plugin update trigger.").ConfigureAwait(false);
                return;
            }

            // The result tuple always has exactly one side set: the lambda returns a response with
            // a null error, or a null response with a non-null error.
            var (result, error) = await SchedulePluginUpdateAsync(trigger).ConfigureAwait(false);

            // Because of that pairing, a blank error means the result is present, which makes the
            // null-forgiving result below hold.
            if (!string.IsNullOrWhiteSpace(error))
            {
                await WriteJsonErrorEnvelopeAsync(stream, 500, "Internal Server Error", "plugin_update_schedule_failed", error!).ConfigureAwait(false);
                return;
            }

            await WriteJsonDataEnvelopeAsync(stream, 200, "OK", result!).ConfigureAwait(false);
        }

        // Maps the inbound request's optional Trigger field onto a PluginUpdateCoordinator.UpdateTrigger.
        // Defaults to Manual when absent or set to "manual"; returns false for unknown trigger strings so the caller can return 400.
        internal static bool TryResolveScheduleTrigger(SchedulePluginUpdateRequest? request, out PluginUpdateCoordinator.UpdateTrigger trigger)
        {
            string? raw = request?.Trigger;
            // The match ignores case, so "Manual" and "MANUAL" both resolve here. An empty string
            // is not null and does not equal "manual", so it falls through and ends in the false
            // branch.
            if (raw is null || string.Equals(raw, "manual", StringComparison.OrdinalIgnoreCase))
            {
                trigger = PluginUpdateCoordinator.UpdateTrigger.Manual;
                return true;
            }

            if (string.Equals(raw, "automatic", StringComparison.OrdinalIgnoreCase))
            {
                trigger = PluginUpdateCoordinator.UpdateTrigger.Automatic;
                return true;
            }

            // The out parameter must be assigned even on failure. Manual is written only to
            // satisfy that, and the caller ignores it when the method returns false.
            trigger = PluginUpdateCoordinator.UpdateTrigger.Manual;
            return false;
        }

        private static Task<(UpdatePluginResponse? Result, string? Error)> SchedulePluginUpdateAsync(PluginUpdateCoordinator.UpdateTrigger trigger)
        {
            // ScheduleUpdate runs on the Rhino thread, and the returned task completes with the
            // tuple that the lambda builds there.
            return RhinoThreadHelper.InvokeOnRhinoThreadAsync(() =>
            {
                var scheduleResult = PluginUpdateCoordinator.ScheduleUpdate(trigger, null);
                // When the coordinator reports failure without any text, a fixed message is used,
                // so the caller's blank-error test never treats a failure as success.
                if (!scheduleResult.Success)
                    return ((UpdatePluginResponse?)null, scheduleResult.Error ?? "Unable to schedule plugin update.");

                return (new UpdatePluginResponse
                {
                    Scheduled = scheduleResult.Scheduled,
                    RequiresExit = scheduleResult.RequiresExit,
                    Message = scheduleResult.Message
                }, (string?)null);
            });
        }
    }
}
