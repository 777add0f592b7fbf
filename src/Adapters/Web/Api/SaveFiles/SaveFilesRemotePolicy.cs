using System;
using RhinoBanana.Adapters.Web.Api.LibraryInstall;
using RhinoBanana.Adapters.Web.Api.PromptImageCache;

namespace RhinoBanana.Adapters.Web.Api.SaveFiles
{
    /// <summary>
    /// Remote images are fetched over https from the storage hosts only, and credentials go only to
    /// the Firebase hosts; the configured storage origin, when set, passes both checks.
    /// </summary>
    internal static class SaveFilesRemotePolicy
    {
        internal static bool IsAllowedRemoteDownloadUri(Uri uri)
        {
            if (uri is null || !uri.IsAbsoluteUri)
                return false;

            if (FirebaseStorageMediaUriBuilder.IsConfiguredStorageOrigin(uri))
                return true;

            return string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                   (RhinoBanana.Services.WebServer.Api.SaveFilesEndpoint.IsEligibleHost(uri.Host) || PromptImageCacheDownloadAction.IsAllowedDownloadHost(uri.Host));
        }

        internal static bool IsTrustedAuthHost(string host)
        {
            return RhinoBanana.Services.WebServer.Api.SaveFilesEndpoint.IsEligibleHost(host) ||
                   string.Equals(host, FirebaseStorageMediaUriBuilder.ConfiguredStorageOrigin?.Host, StringComparison.OrdinalIgnoreCase);
        }
    }
}
