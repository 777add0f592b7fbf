using System;
using System.Threading;

namespace RhinoBanana.Adapters.Web.Api.SaveFiles
{
    /// <summary>
    /// Per-request bag of state passed to every <see cref="ISaveFilesSourceStrategy"/>: the
    /// destination output directory, the filename prefix material (prompt title + timestamp),
    /// the request id, the caller's authorization header, the per-file size limit, and a
    /// cancellation token.
    /// </summary>
    internal sealed class SaveFilesExecutionContext
    {
        /// <summary>
        /// Fields are stored as given without checks; MaxBytes is the per-file limit that the
        /// strategies compare against.
        /// </summary>
        internal SaveFilesExecutionContext(
            string outputDir,
            string? promptTitle,
            string? requestId,
            DateTime timestamp,
            string? authHeader,
            int maxBytes,
            CancellationToken token)
        {
            OutputDir = outputDir;
            PromptTitle = promptTitle;
            RequestId = requestId;
            Timestamp = timestamp;
            AuthHeader = authHeader;
            MaxBytes = maxBytes;
            Token = token;
        }

        internal string OutputDir { get; }

        internal string? PromptTitle { get; }

        internal string? RequestId { get; }

        internal DateTime Timestamp { get; }

        internal string? AuthHeader { get; }

        internal int MaxBytes { get; }

        internal CancellationToken Token { get; }
    }
}
