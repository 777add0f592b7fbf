/*
 * Builds Firebase Storage REST download URIs of the form v0/b/{bucket}/o/{object}?alt=media. When
 * the RHINOBANANA_STORAGE_URL environment variable holds an absolute URI, only its scheme, host
 * and port are kept, and they replace the default host for these URIs. The environment variable is
 * read again on every access, so changes take effect without restarting.
 */
using System;

namespace RhinoBanana.Adapters.Web.Api.LibraryInstall
{
  internal static class FirebaseStorageMediaUriBuilder
  {
    /// <summary>
    /// The trailing slash matters: resolving the relative "b/..." against this base keeps the "v0/"
    /// segment instead of replacing it.
    /// </summary>
    private static readonly Uri FirebaseStorageServiceBaseUri = new Uri("https://firebasestorage.googleapis.com/v0/");

    /// <summary>
    /// RHINOBANANA_STORAGE_URL, when set, points every storage request at that origin instead of
    /// the Firebase hosts (for example a local storage server).
    /// </summary>
    internal static Uri? ConfiguredStorageOrigin =>
      Uri.TryCreate(Environment.GetEnvironmentVariable("RHINOBANANA_STORAGE_URL"), UriKind.Absolute, out var uri)
        ? new Uri(uri.GetLeftPart(UriPartial.Authority) + "/")
        : null;

    /// <summary>
    /// Compares only scheme and authority, case-insensitively. Any path on the configured host and
    /// port matches, and the result is false when no origin is configured.
    /// </summary>
    internal static bool IsConfiguredStorageOrigin(Uri uri) =>
      ConfiguredStorageOrigin is { } origin && uri.IsAbsoluteUri &&
      string.Equals(uri.GetLeftPart(UriPartial.Authority) + "/", origin.ToString(), StringComparison.OrdinalIgnoreCase);

    internal static Uri Build(string bucket, string objectPath)
    {
      return Build(ConfiguredStorageOrigin is { } origin ? new Uri(origin, "v0/") : FirebaseStorageServiceBaseUri, bucket, objectPath);
    }

    internal static Uri Build(Uri serviceBaseUri, string bucket, string objectPath)
    {
      // The whole object path is escaped as one data string, so its slashes become %2F and it
      // stays a single object-name segment. For example, "assets/latest.json" becomes
      // "assets%2Flatest.json".
      var escapedBucket = Uri.EscapeDataString(bucket);
      var escapedPath = Uri.EscapeDataString((objectPath ?? string.Empty).Trim().TrimStart('/').Replace('\\', '/'));
      return new Uri(serviceBaseUri, $"b/{escapedBucket}/o/{escapedPath}?alt=media");
    }
  }
}
