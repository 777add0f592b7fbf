using System;
using RhinoBanana.Adapters.Web.Api.LibraryInstall;
using RhinoBanana.Adapters.Web.Api.PromptImageCache;

namespace RhinoBanana.Adapters.Web.Api.SaveFiles
{
    /// <summary>
    /// Remote images are fetched over https from the Google and Firebase hosts that SaveFilesEndpoint.IsEligibleHost
    /// passes (other Google API and Firebase hosts among them) and the prompt-image storage hosts; credentials go only
    /// to the former. The storage origin set in RHINOBANANA_STORAGE_URL passes both checks, over http too.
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
