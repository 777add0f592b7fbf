/*
 * Accepts a POST that lists spooled incident ids that were uploaded and ids to quarantine. It
 * passes both lists to the incident spool service and answers 200 with the service's removed and
 * quarantined results in a JSON data envelope. Any other method gets 405 with an empty body. The
 * base class's trust check runs before HandleCoreAsync.
 */
using System;
using RhinoBanana.Adapters.Web.Api;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Api
{
    internal sealed class AcknowledgeIncidentEventsEndpoint : ApiEndpointBase
    {
        private readonly IncidentSpoolService _incidentSpool;

        internal AcknowledgeIncidentEventsEndpoint(IncidentSpoolService incidentSpool)
        {
            _incidentSpool = incidentSpool ?? throw new ArgumentNullException(nameof(incidentSpool));
        }

        protected override async Task HandleCoreAsync(System.IO.Stream stream, HttpRequest request, CancellationToken token)
        {
            if (!request.IsPost)
            {
                await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", string.Empty).ConfigureAwait(false);
                return;
            }

            // The body cap is the configured inbound limit, but never more than 64 KiB. A
            // configured 1,000,000 gives 65536, and a configured 4096 stays 4096.
            int maxBytes = Math.Min(AppConstantsProvider.Current.WebServer.MaxInboundBytes, 65536);
            byte[] body = await HttpRequestBodyReader.ReadAsync(stream, request.Headers, maxBytes, token).ConfigureAwait(false);
            // An empty body is not parsed, so both lists reach the service as null.
            AckRequest ackRequest = body.Length == 0 ? null : DeserializeJsonBody<AckRequest>(body);

            var result = _incidentSpool.ApplyUploadResults(ackRequest?.IncidentIds, ackRequest?.QuarantinedIncidentIds);
            await WriteJsonDataEnvelopeAsync(stream, 200, "OK", new
            {
                removed = result.Item1,
                quarantined = result.Item2
            }).ConfigureAwait(false);
        }

        private sealed class AckRequest
        {
            public string[] IncidentIds { get; set; }
            public string[] QuarantinedIncidentIds { get; set; }
        }
    }
}
