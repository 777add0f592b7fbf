/*
 * Defines the shape of a stored incident record, plus a static facade whose internal entry points
 * each forward to one IncidentSpoolService. That service is created once over a JSON spool file in
 * the application data root. Callers append host, updater and exception incidents, read pending
 * records up to a limit, and acknowledge records by their ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using RhinoBanana.Domain.Contracts;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Domain.Models;
using RhinoBanana.Services.Updater;
using Rhino;

namespace RhinoBanana.Services
{
    /// <summary>
    /// Defaults are filled in when an instance is constructed: a fresh id of 32 hex digits with no
    /// hyphens, host as the source, error as the severity, and the current UTC time in round-trip
    /// ISO 8601 form.
    /// </summary>
    internal sealed class IncidentSpoolRecord
    {
        public string IncidentId { get; set; } = Guid.NewGuid().ToString("N");
        public string Source { get; set; } = "host";
        public string Severity { get; set; } = "error";
        public string Message { get; set; } = "Unknown incident";
        public string ClientTimestamp { get; set; } = DateTime.UtcNow.ToString("O");
        public bool Quarantined { get; set; } = false;
        public string? CorrelationId { get; set; }
        public string? SessionId { get; set; }
        public string? Feature { get; set; }
        public string? OperationId { get; set; }
        public string? RequestId { get; set; }
        public string? ErrorClass { get; set; }
        public string? Stack { get; set; }
        public JsonElement? Metadata { get; set; }
        public object? User { get; set; }
        public string? PluginVersion { get; set; }
        public string? HostVersion { get; set; }
        public string? Platform { get; set; }
    }

    /// <summary>
    /// Records defaults to an empty array, so a page built without records never exposes null.
    /// </summary>
    internal sealed class IncidentSpoolPendingPage
    {
        internal int PendingCount { get; init; }
        internal IReadOnlyList<IncidentSpoolRecord> Records { get; init; } = Array.Empty<IncidentSpoolRecord>();
    }

    internal static class IncidentSpool
    {
        private const string SpoolFileName = "incident-spool.json";

        internal static void Append(IncidentSpoolRecord record)
            => Production.Append(record);

        internal static IReadOnlyList<IncidentSpoolRecord> ReadPending(int limit)
            => Production.ReadPending(limit);

        internal static IncidentSpoolPendingPage ReadPendingPage(int limit)
            => Production.ReadPendingPage(limit);

        internal static int Acknowledge(IEnumerable<string> incidentIds)
            => Production.Acknowledge(incidentIds);

        /// <summary>
        /// The correlation id and operation id are passed through as given; only metadata is
        /// optional here.
        /// </summary>
        internal static void AppendHostException(string feature, string operationId, string correlationId, Exception ex, object? metadata = null)
            => Production.AppendHostException(feature, operationId, correlationId, ex, metadata);

        internal static void AppendHostIncident(
            string feature,
            string severity,
            string message,
            Exception? ex = null,
            object? metadata = null,
            string? correlationId = null,
            string? operationId = null)
            => Production.AppendHostIncident(feature, severity, message, ex, metadata, correlationId, operationId);

        /// <summary>
        /// Records an incident that comes from the updater rather than from an
        /// in-process exception, so it is reported through the normal incident flow.
        /// </summary>
        internal static void AppendUpdaterIncident(
            string feature,
            string severity,
            string message,
            string? error = null,
            object? metadata = null)
            => Production.AppendUpdaterIncident(feature, severity, message, error, metadata);

        internal static void AppendUpdaterLaunchIncident(string requestId, UpdaterLaunchDiagnostics diagnostics)
            => Production.AppendUpdaterLaunchIncident(requestId, diagnostics);

        /// <summary>
        /// Throws rather than falling back to another directory when the data root cannot be
        /// resolved.
        /// </summary>
        private static string GetSpoolPath()
        {
            if (!RhinoBananaDataPaths.TryGetApplicationRoot(out var root))
            {
                throw new InvalidOperationException("RhinoBanana application data root could not be resolved safely.");
            }

            return Path.Combine(
                root,
                SpoolFileName);
        }

        /// <summary>
        /// Set once by the type initializer. If GetSpoolPath throws, every later use of any
        /// IncidentSpool member throws TypeInitializationException, including calls made from catch
        /// blocks in other classes.
        /// </summary>
        internal static IncidentSpoolService Production { get; } = new(GetSpoolPath());
    }
}
