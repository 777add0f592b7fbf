/*
 * Walks an exception and its InnerException chain, outermost first, to detect socket failures, and
 * builds a firewall guidance message for the user. Enumerate records each visited exception by
 * reference identity, so a chain that loops back on itself stops instead of repeating forever.
 * IsSocketAccessDenied and TryGetSocketErrorCode both use that walk, and neither keeps any state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace RhinoBanana.Adapters.Web.Api.SaveFiles
{
    /// <summary>
    /// Recognizes and classifies socket exceptions surfaced while running /api/save-files.
    /// </summary>
    internal static class RemoteNetworkErrorClassifier
    {
        /// <summary>
        /// The guidance message below names the same hosts in its own string literal, so changing
        /// this array does not change that text.
        /// </summary>
        internal static readonly string[] RecommendedAllowlistHosts =
        {
            "storage.googleapis.com",
            "firebasestorage.googleapis.com",
            "*.googleapis.com"
        };

        private const string SocketAccessPhrase =
            "access a socket in a way forbidden by its access permissions";

        /// <summary>
        /// Returns true as soon as any exception in the chain is a SocketException with
        /// AccessDenied, or has a message containing the phrase, matched case-insensitively. The
        /// message test catches wrapper exceptions that carry the text without the socket type.
        /// Null returns false.
        /// </summary>
        internal static bool IsSocketAccessDenied(Exception? error)
        {
            if (error is null)
                return false;

            foreach (var current in Enumerate(error))
            {
                if (current is SocketException socketEx && socketEx.SocketErrorCode == SocketError.AccessDenied)
                    return true;

                if ((current.Message ?? string.Empty).Trim().IndexOf(SocketAccessPhrase, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the code of the first SocketException found, so one wrapped two levels deep
        /// inside other exceptions still yields its code. Returns null when the chain has none or
        /// the input is null.
        /// </summary>
        internal static SocketError? TryGetSocketErrorCode(Exception? error)
        {
            if (error is null)
                return null;

            foreach (var current in Enumerate(error))
            {
                if (current is SocketException socketEx)
                    return socketEx.SocketErrorCode;
            }

            return null;
        }

        internal static string BuildFirewallGuidanceMessage(string? host = null)
        {
            // With host "storage.googleapis.com" the label becomes "storage.googleapis.com:443". A
            // null or blank host becomes the generic "Google Storage hosts".
            var hostLabel = string.IsNullOrWhiteSpace(host) ? "Google Storage hosts" : host + ":443";
            return "Outbound HTTPS is blocked by firewall/proxy while connecting to "
                + hostLabel
                + ". Ask your IT admin to allow Rhino.exe/RhinoBanana on port 443 to storage.googleapis.com, "
                + "firebasestorage.googleapis.com, and *.googleapis.com.";
        }

        private static IEnumerable<Exception> Enumerate(Exception error)
        {
            // Reference identity keeps exception types that override Equals from merging distinct
            // instances, which would cut the walk short.
            var visited = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
            var current = error;
            while (current != null && visited.Add(current))
            {
                yield return current;
                current = current.InnerException;
            }
        }

        /// <summary>
        /// Uses RuntimeHelpers.GetHashCode, an identity hash that matches ReferenceEquals and
        /// ignores any overridden GetHashCode.
        /// </summary>
        private sealed class ReferenceEqualityComparer : IEqualityComparer<Exception>
        {
            internal static readonly ReferenceEqualityComparer Instance = new();

            public bool Equals(Exception? x, Exception? y) => ReferenceEquals(x, y);

            public int GetHashCode(Exception obj)
                => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
