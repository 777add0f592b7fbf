/*
 * Serves the automatic plugin update preference over HTTP. A GET returns the current flag, and a
 * POST validates a JSON body and stores a new value. Both paths run under one static semaphore, so
 * a read never lands between a write and its rollback. A POST that turns updates off also cancels
 * any pending automatic update. If that cancellation fails, the handler tries to restore the
 * previous preference and the cancelled request, and its 500 message says which restores failed.
 * Storage and cancellation go through two interfaces whose host defaults forward to static
 * services.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Api
{
    internal sealed class PluginUpdateSettingsEndpoint : ApiEndpointBase
    {
        private readonly IPluginUpdateSettingsStore _settingsStore;
        private readonly IPluginUpdateRequestCancellation _requestCancellation;

        /// <summary>
        /// Builds the endpoint with the host-backed store and cancellation helpers defined at the
        /// end of this class.
        /// </summary>
        internal PluginUpdateSettingsEndpoint()
            : this(new HostPluginUpdateSettingsStore(), new HostPluginUpdateRequestCancellation())
        {
        }

        internal PluginUpdateSettingsEndpoint(
            IPluginUpdateSettingsStore settingsStore,
            IPluginUpdateRequestCancellation requestCancellation)
        {
            _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
            _requestCancellation = requestCancellation ?? throw new ArgumentNullException(nameof(requestCancellation));
        }

        protected override async Task HandleCoreAsync(Stream stream, HttpRequest request, CancellationToken token)
        {
            // Only this exact path is handled, compared case-insensitively; any other path that
            // reaches this endpoint gets 404.
            if (!string.Equals(request.Path, "/api/plugin/update-settings", StringComparison.OrdinalIgnoreCase))
            {
                await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", string.Empty).ConfigureAwait(false);
                return;
            }

            if (request.IsGet)
            {
                // GET also takes the gate, so it cannot read a value in the middle of a
                // transition, such as false written and then true restored after a failed cancel.
                await SettingsTransitionGate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    // A failed read uses the generic 500 text, because both restore flags default
                    // to true.
                    if (!_settingsStore.TryGetEnabled(out var currentEnabled))
                    {
                        await WriteSettingsFailureAsync(stream).ConfigureAwait(false);
                        return;
                    }

                    await WriteResponseAsync(stream, currentEnabled)
                        .ConfigureAwait(false);
                }
                finally
                {
                    // Releasing in finally keeps an early return or exception from holding the
                    // single permit, which would leave every later GET or POST waiting.
                    SettingsTransitionGate.Release();
                }

                return;
            }

            // Only GET and POST are served; any other method gets 405.
            if (!request.IsPost)
            {
                await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", string.Empty).ConfigureAwait(false);
                return;
            }

            var maxInboundBytes = AppConstantsProvider.Current.WebServer.MaxInboundBytes;
            // The body is read and parsed before the gate is taken, so the lock covers only the
            // store and cancellation calls.
            var body = await HttpRequestBodyReader.ReadAsync(stream, request.Headers, maxInboundBytes, token).ConfigureAwait(false);
            if (body.Length == 0)
            {
                await WriteJsonErrorEnvelopeAsync(stream, 400, "Bad Request", "missing_body", "Missing request body.")
                    .ConfigureAwait(false);
                return;
            }

            bool enabled;
            try
            {
                using var document = JsonDocument.Parse(body);
                // The raw JSON must be an object whose automaticUpdatesEnabled property is a
                // literal true or false. The name match is case-sensitive, so
                // {"automaticUpdatesEnabled":"true"}, {"AutomaticUpdatesEnabled":true} and {} all
                // get invalid_request.
                if (document.RootElement.ValueKind != JsonValueKind.Object
                    || !document.RootElement.TryGetProperty("automaticUpdatesEnabled", out var enabledElement)
                    || (enabledElement.ValueKind != JsonValueKind.True
                        && enabledElement.ValueKind != JsonValueKind.False))
                {
                    await WriteInvalidRequestAsync(stream).ConfigureAwait(false);
                    return;
                }

                var parsed = DeserializeJsonBody<SetPluginUpdateSettingsRequest>(body);
                // A null result from deserialization is treated the same as a malformed body.
                if (parsed == null)
                {
                    await WriteInvalidRequestAsync(stream).ConfigureAwait(false);
                    return;
                }

                enabled = parsed.AutomaticUpdatesEnabled;
            }
            catch (JsonException)
            {
                // Malformed JSON becomes a 400 invalid_request, not a 500.
                await WriteInvalidRequestAsync(stream).ConfigureAwait(false);
                return;
            }

            await SettingsTransitionGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // The previous value is captured inside the gate, so any rollback restores what
                // was current when this transition began.
                if (!_settingsStore.TryGetEnabled(out var previousEnabled))
                {
                    await WriteSettingsFailureAsync(stream).ConfigureAwait(false);
                    return;
                }

                // After a failed write, the previous value is written back, and the result of that
                // restore picks the message. For example, if the restore also fails, the text ends
                // with "unable to restore the previous automatic update preference."
                if (!_settingsStore.TrySetEnabled(enabled))
                {
                    var preferenceRestored = _settingsStore.TrySetEnabled(previousEnabled);
                    await WriteSettingsFailureAsync(stream, preferenceRestored)
                        .ConfigureAwait(false);
                    return;
                }

                // Only disabling touches the pending update; enabling leaves the coordinator
                // alone.
                if (!enabled)
                {
                    if (!_requestCancellation.TryCancelAutomaticPendingUpdate(
                            out var cancelledRequest,
                            out _))
                    {
                        var preferenceRestored = _settingsStore.TrySetEnabled(previousEnabled);
                        // A null cancelledRequest means nothing was removed, so the request counts
                        // as restored. Otherwise the handler tries to put the cancelled request
                        // back.
                        var requestRestored = cancelledRequest == null
                            || _requestCancellation.TryRestoreAutomaticPendingUpdate(cancelledRequest, out _);
                        await WriteSettingsFailureAsync(
                            stream,
                            preferenceRestored,
                            requestRestored).ConfigureAwait(false);
                        return;
                    }
                }

                // On success the response echoes the requested value; it does not read the store
                // again.
                await WriteResponseAsync(stream, enabled)
                    .ConfigureAwait(false);
            }
            finally
            {
                SettingsTransitionGate.Release();
            }
        }

        private static Task WriteInvalidRequestAsync(Stream stream)
        {
            return WriteJsonErrorEnvelopeAsync(
                stream,
                400,
                "Bad Request",
                "invalid_request",
                "Invalid request.");
        }

        private static Task WriteSettingsFailureAsync(
            Stream stream,
            bool preferenceRestored = true,
            bool requestRestored = true)
        {
            // The message follows the two restore flags. Both false gives the combined text, and
            // one false gives its specific text. Both true, the default for read failures, gives
            // the generic sentence. The error code stays plugin_update_settings_update_failed in
            // every case.
            var message = !preferenceRestored && !requestRestored
                ? "Unable to update plugin update settings; unable to restore the previous automatic update preference or pending automatic update request."
                : !preferenceRestored
                    ? "Unable to update plugin update settings; unable to restore the previous automatic update preference."
                    : !requestRestored
                        ? "Unable to update plugin update settings; unable to restore the pending automatic update request."
                        : "Unable to update plugin update settings.";
            return WriteJsonErrorEnvelopeAsync(
                stream,
                500,
                "Internal Server Error",
                "plugin_update_settings_update_failed",
                message);
        }

        private static Task WriteResponseAsync(Stream stream, bool enabled)
        {
            return WriteJsonDataEnvelopeAsync(
                stream,
                200,
                "OK",
                new PluginUpdateSettingsResponse
                {
                    AutomaticUpdatesEnabled = enabled
                });
        }

        /// <summary>
        /// Static with one permit, so every instance of this endpoint shares a single
        /// mutual-exclusion gate.
        /// </summary>
        private static readonly SemaphoreSlim SettingsTransitionGate = new(1, 1);

        /// <summary>
        /// Forwards straight to the static AutomaticUpdateSettings accessors.
        /// </summary>
        private sealed class HostPluginUpdateSettingsStore : IPluginUpdateSettingsStore
        {
            public bool TryGetEnabled(out bool enabled)
            {
                return AutomaticUpdateSettings.TryGetEnabled(out enabled);
            }

            public bool TrySetEnabled(bool enabled)
            {
                return AutomaticUpdateSettings.TrySetEnabled(enabled);
            }
        }

        /// <summary>
        /// Forwards straight to the static PluginUpdateCoordinator cancel and restore calls,
        /// passing their error text through.
        /// </summary>
        private sealed class HostPluginUpdateRequestCancellation : IPluginUpdateRequestCancellation
        {
            public bool TryCancelAutomaticPendingUpdate(
                out PluginUpdateCoordinator.CancelledAutomaticUpdateRequest cancelledRequest,
                out string error)
            {
                return PluginUpdateCoordinator.TryCancelAutomaticPendingUpdate(
                    out cancelledRequest,
                    out error);
            }

            public bool TryRestoreAutomaticPendingUpdate(
                PluginUpdateCoordinator.CancelledAutomaticUpdateRequest cancelledRequest,
                out string error)
            {
                return PluginUpdateCoordinator.TryRestoreAutomaticPendingUpdate(
                    cancelledRequest,
                    out error);
            }
        }
    }
}
