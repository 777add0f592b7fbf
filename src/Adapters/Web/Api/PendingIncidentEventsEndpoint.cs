/*
 * Handles GET requests by reading one page of pending incident records from the injected
 * IncidentSpoolService. With summary=1 it returns only the pending count. Otherwise it returns
 * each record projected to camelCase fields, together with the count.
 */
using System;
using System.Linq;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Api;

internal sealed class PendingIncidentEventsEndpoint : ApiEndpointBase
{
    private readonly IncidentSpoolService _incidentSpool;

    internal PendingIncidentEventsEndpoint(IncidentSpoolService incidentSpool)
    {
        _incidentSpool = incidentSpool ?? throw new ArgumentNullException(nameof(incidentSpool));
    }

    protected override async System.Threading.Tasks.Task HandleCoreAsync(System.IO.Stream stream, HttpRequest request, System.Threading.CancellationToken token)
    {
        // Methods other than GET get an empty 405.
        if (!request.IsGet)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "").ConfigureAwait(false);
            return;
        }

        // The page is read with 100 before the summary check, so a summary request does the same
        // read and uses only its PendingCount.
        IncidentSpoolPendingPage page = _incidentSpool.ReadPendingPage(100);
        // Only the exact value "1" selects the summary. Values such as "true" or "01" return the
        // full record list.
        if (QueryStringParser.TryGet(request.RawPath, "summary", out string? summary) && summary == "1")
        {
            await ApiEndpointBase.WriteJsonDataEnvelopeAsync(stream, 200, "OK", new
            {
                pendingCount = page.PendingCount
            }).ConfigureAwait(false);
            return;
        }

        // Mapping to anonymous objects fixes the JSON field names and which record fields are
        // sent.
        var records = page.Records.Select(static record => new
        {
            incidentId = record.IncidentId,
            correlationId = record.CorrelationId,
            sessionId = record.SessionId,
            source = record.Source,
            feature = record.Feature,
            operationId = record.OperationId,
            requestId = record.RequestId,
            severity = record.Severity,
            errorClass = record.ErrorClass,
            message = record.Message,
            stack = record.Stack,
            metadata = record.Metadata,
            user = record.User,
            clientTimestamp = record.ClientTimestamp,
            pluginVersion = record.PluginVersion,
            hostVersion = record.HostVersion,
            platform = record.Platform
        }).ToArray();

        await ApiEndpointBase.WriteJsonDataEnvelopeAsync(stream, 200, "OK", new
        {
            incidents = records,
            pendingCount = page.PendingCount
        }).ConfigureAwait(false);
    }
}
