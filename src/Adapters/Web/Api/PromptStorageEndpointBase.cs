/*
 * HTTP handler base for prompt storage. GET returns the current prompt list. POST reads a
 * size-bounded body, deserializes it into a PromptMutationRequest and applies it. Any other method
 * gets a 405 with an empty body. Both service calls run on the Rhino thread through
 * RhinoThreadHelper. Service failures and exceptions inside those calls become a JSON error
 * envelope that is still sent with status 200, so clients must check the envelope rather than the
 * status. Exceptions are also logged to IncidentSpool with the request path and correlation id.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Api;

internal abstract class PromptStorageEndpointBase : ApiEndpointBase
{
    private readonly PromptMutationService _mutationService;

    protected PromptStorageEndpointBase(PromptMutationService mutationService)
    {
        _mutationService = mutationService ?? throw new ArgumentNullException(nameof(mutationService));
    }

    protected override async Task HandleCoreAsync(Stream stream, HttpRequest request, CancellationToken token)
    {
        if (request.IsGet)
        {
            byte[] payload = await GetPromptsJsonAsync(request, token).ConfigureAwait(false);
            await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", payload, "application/json; charset=utf-8").ConfigureAwait(false);
            return;
        }

        if (request.IsPost)
        {
            // The body is read with the web server's inbound byte limit from the app constants.
            int maxBodyBytes = AppConstantsProvider.Current.WebServer.MaxInboundBytes;
            byte[] body = await HttpRequestBodyReader.ReadAsync(stream, request.Headers, maxBodyBytes, token).ConfigureAwait(false);
            // The body is deserialized on the calling thread, before the switch to the Rhino
            // thread, so only the service call runs there.
            PromptMutationRequest mutationRequest = DeserializeJsonBody<PromptMutationRequest>(body);
            byte[] payload = await SetPromptsJsonAsync(request, mutationRequest, token).ConfigureAwait(false);
            await HttpResponseWriter.WriteResponseAsync(stream, 200, "OK", payload, "application/json; charset=utf-8").ConfigureAwait(false);
            return;
        }

        await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "").ConfigureAwait(false);
    }

    private Task<byte[]> GetPromptsJsonAsync(HttpRequest request, CancellationToken token)
    {
        // The read goes through the Rhino thread like the write, and the callback returns
        // ready-to-send bytes, so no JSON work is left for the caller.
        return RhinoThreadHelper.InvokeOnRhinoThreadAsync(() =>
        {
            try
            {
                PromptStorageReadResult read = _mutationService.GetPrompts();
                if (!read.Success)
                {
                    return JsonErrorEnvelopeBytes("prompt_read_failed", read.Error ?? "Unable to read prompts.");
                }

                return JsonDataEnvelopeBytes(new PromptListResponse
                {
                    Prompts = read.Prompts
                });
            }
            catch (Exception ex)
            {
                // Records the failure, then returns its message in the same error code used for a
                // reported read failure, so clients see one error shape either way.
                IncidentSpool.AppendHostException("prompt-storage:read", request.Path, ResolveCorrelationId(request), ex);
                return JsonErrorEnvelopeBytes("prompt_read_failed", ex.Message);
            }
        });
    }

    private Task<byte[]> SetPromptsJsonAsync(HttpRequest request, PromptMutationRequest mutationRequest, CancellationToken token)
    {
        return RhinoThreadHelper.InvokeOnRhinoThreadAsync(() =>
        {
            try
            {
                // Applies the mutation and returns both the resulting list and the single affected
                // prompt in the success envelope.
                PromptMutationServiceResult mutation = _mutationService.Mutate(mutationRequest);
                if (!mutation.Success)
                {
                    return JsonErrorEnvelopeBytes("prompt_write_failed", mutation.Error ?? "Save failed.");
                }

                return JsonDataEnvelopeBytes(new PromptMutationResponse
                {
                    Prompts = mutation.Prompts,
                    Prompt = mutation.Prompt
                });
            }
            catch (Exception ex)
            {
                // Thrown and reported write failures share the "prompt_write_failed" code; only
                // the message differs.
                IncidentSpool.AppendHostException("prompt-storage:write", request.Path, ResolveCorrelationId(request), ex);
                return JsonErrorEnvelopeBytes("prompt_write_failed", ex.Message);
            }
        });
    }
}
