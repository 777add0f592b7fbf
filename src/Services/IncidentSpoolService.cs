/*
 * Each operation loads the whole JSON array file, changes the list in memory and writes it back
 * through a temporary file, all under one per-instance lock. Append always rewrites the file;
 * ApplyUploadResults rewrites it only when something changed. The Append helpers stamp records
 * with a host or updater source, the process's session id, and the plug-in, host and OS versions.
 * ReadPendingPage pages through the records that are not quarantined; ApplyUploadResults drops
 * uploaded ids and marks quarantined ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using RhinoBanana.Services.Updater;
using Rhino;

namespace RhinoBanana.Services
{
    /// <summary>
    /// Keeps incident records in one JSON file, oldest first, until the web UI acknowledges them.
    /// Quarantined records stay in the file but are no longer pending. A damaged file reads as
    /// empty and is replaced by the next write.
    /// </summary>
    internal sealed class IncidentSpoolService
    {
        /// <summary>
        /// Created once per process, so every record from one run shares this id across all
        /// instances.
        /// </summary>
        private static readonly string SessionId = Guid.NewGuid().ToString("N");
        private readonly string _spoolPath;
        /// <summary>
        /// Keeps one instance's load, change and save steps from interleaving.
        /// </summary>
        private readonly object _gate = new();

        internal IncidentSpoolService(string spoolPath)
        {
            _spoolPath = spoolPath;
        }

        internal void Append(IncidentSpoolRecord record)
        {
            lock (_gate)
            {
                var records = Load();
                records.Add(record);
                Save(records);
            }
        }

        internal IReadOnlyList<IncidentSpoolRecord> ReadPending(int limit)
            => ReadPendingPage(limit).Records;

        internal IncidentSpoolPendingPage ReadPendingPage(int limit)
        {
            lock (_gate)
            {
                // PendingCount counts every record that is not quarantined, not just the page, and
                // a limit of zero or below gives an empty page. Example: with 5 pending and a
                // limit of 2, PendingCount is 5 and the page holds the two oldest records.
                var pending = Load().Where(record => !record.Quarantined).ToList();
                return new IncidentSpoolPendingPage
                {
                    PendingCount = pending.Count,
                    Records = pending.Take(Math.Max(0, limit)).ToList()
                };
            }
        }

        /// <summary>
        /// Null ids become an empty set, so nothing is removed and 0 is returned.
        /// </summary>
        internal int Acknowledge(IEnumerable<string> incidentIds)
            => ApplyUploadResults(incidentIds?.ToArray(), null).Item1;

        /// <summary>
        /// Removes the uploaded records and marks the quarantined ones; returns both counts.
        /// </summary>
        internal (int, int) ApplyUploadResults(string[]? incidentIds, string[]? quarantinedIncidentIds)
        {
            // Ordinal sets make id matching exact and case-sensitive, and duplicate ids in the
            // input collapse.
            var acknowledged = new HashSet<string>(incidentIds ?? Array.Empty<string>(), StringComparer.Ordinal);
            var quarantined = new HashSet<string>(quarantinedIncidentIds ?? Array.Empty<string>(), StringComparer.Ordinal);
            lock (_gate)
            {
                var records = Load();
                // Removal runs first, so an id listed as both uploaded and quarantined is removed,
                // not marked. Records already quarantined are not counted again.
                var removed = records.RemoveAll(record => acknowledged.Contains(record.IncidentId));
                var marked = 0;
                foreach (var record in records.Where(record => !record.Quarantined && quarantined.Contains(record.IncidentId)))
                {
                    record.Quarantined = true;
                    marked++;
                }

                if (removed > 0 || marked > 0)
                {
                    Save(records);
                }

                return (removed, marked);
            }
        }

        /// <summary>
        /// A null exception gives the message "Unknown incident" and leaves the error class and
        /// stack null.
        /// </summary>
        internal void AppendHostException(string feature, string operationId, string correlationId, Exception ex, object? metadata = null)
            => AppendHostIncident(feature, "error", ex?.Message ?? "Unknown incident", ex, metadata, correlationId, operationId);

        internal void AppendHostIncident(
            string feature,
            string severity,
            string message,
            Exception? ex = null,
            object? metadata = null,
            string? correlationId = null,
            string? operationId = null)
        {
            var record = CreateRecord("host", feature, severity, message, metadata);
            record.CorrelationId = correlationId;
            record.OperationId = operationId;
            record.ErrorClass = ex?.GetType().FullName;
            record.Stack = ex?.ToString();
            Append(record);
        }

        internal void AppendUpdaterIncident(
            string feature,
            string severity,
            string message,
            string? error = null,
            object? metadata = null)
        {
            // Metadata that serializes to something other than a JSON object, such as a string or
            // an array, is replaced by an empty object. An "error" entry in the metadata is
            // overwritten by the error argument.
            var details = metadata is null ? new JsonObject() : JsonSerializer.SerializeToNode(metadata) as JsonObject ?? new JsonObject();
            if (error != null)
            {
                details["error"] = error;
            }

            Append(CreateRecord("updater", feature, severity, message, details));
        }

        internal void AppendUpdaterLaunchIncident(string? requestId, UpdaterLaunchDiagnostics diagnostics)
        {
            // The diagnostics object is serialized whole into Metadata, and its Stage is named in
            // the message.
            var record = CreateRecord("updater", "updater:launch", "error", $"Updater launch failed at {diagnostics.Stage}.", diagnostics);
            record.RequestId = requestId;
            record.ErrorClass = diagnostics.ExceptionType;
            Append(record);
        }

        private static IncidentSpoolRecord CreateRecord(string source, string feature, string severity, string message, object? metadata)
        {
            // PluginVersion comes from this assembly's version and HostVersion from
            // RhinoApp.Version; either is null when that version is null.
            return new IncidentSpoolRecord
            {
                Source = source,
                Feature = feature,
                Severity = severity,
                Message = message,
                SessionId = SessionId,
                Metadata = metadata is null ? null : JsonSerializer.SerializeToElement(metadata),
                PluginVersion = typeof(IncidentSpoolService).Assembly.GetName().Version?.ToString(),
                HostVersion = RhinoApp.Version?.ToString(),
                Platform = RuntimeInformation.OSDescription
            };
        }

        private List<IncidentSpoolRecord> Load()
        {
            try
            {
                // A missing file and a file holding JSON null both give an empty list.
                return File.Exists(_spoolPath)
                    ? JsonSerializer.Deserialize<List<IncidentSpoolRecord>>(File.ReadAllText(_spoolPath)) ?? new List<IncidentSpoolRecord>()
                    : new List<IncidentSpoolRecord>();
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                return new List<IncidentSpoolRecord>();
            }
        }

        private void Save(List<IncidentSpoolRecord> records)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_spoolPath)!);
            // The list is written to a .tmp file first and then moved over the spool, so a failed
            // write leaves the previous spool file in place instead of a partial one.
            var temp = _spoolPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(records));
            File.Move(temp, _spoolPath, overwrite: true);
        }
    }
}
