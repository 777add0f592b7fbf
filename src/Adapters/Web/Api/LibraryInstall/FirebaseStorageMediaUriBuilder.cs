using System;

namespace RhinoBanana.Adapters.Web.Api.LibraryInstall
{
  internal static class FirebaseStorageMediaUriBuilder
  {
    private static readonly Uri FirebaseStorageServiceBaseUri = new Uri("https://firebasestorage.googleapis.com/v0/");

    internal static Uri Build(string bucket, string objectPath)
    {
      return Build(FirebaseStorageServiceBaseUri, bucket, objectPath);
    }

    internal static Uri Build(Uri serviceBaseUri, string bucket, string objectPath)
    {
      var escapedBucket = Uri.EscapeDataString(bucket);
      var escapedPath = Uri.EscapeDataString((objectPath ?? string.Empty).Trim().TrimStart('/').Replace('\\', '/'));
      return new Uri(serviceBaseUri, $"b/{escapedBucket}/o/{escapedPath}?alt=media");
    }
  }
}
