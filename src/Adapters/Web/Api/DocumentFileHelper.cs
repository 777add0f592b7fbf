/*
 * Gives endpoints the current output folder and a shared validator for the file paths they
 * receive. GetDocOutputDirAsync reads the folder snapshot on the Rhino thread.
 * NormalizeOutputFilePath rejects blank paths, data URLs and http(s) URLs, and turns file: URLs
 * into local paths. It then resolves the full path and requires it to lie under the folder and
 * exist, and optionally to be a common web image.
 */
namespace RhinoBanana.Adapters.Web.Api;

using System;
using System.IO;
using System.Threading.Tasks;
using RhinoBanana.Adapters.RhinoHost;

/// <summary>Shared helpers for document-level output-folder file access.</summary>
internal static class DocumentFileHelper
{
  internal static Task<string> GetDocOutputDirAsync()
  {
    // The snapshot is read through RhinoThreadHelper so it happens on the Rhino thread, and the
    // task completes with its OutputDir.
    return RhinoThreadHelper.InvokeOnRhinoThreadAsync(() => RhinoOutputDirectoryResolver.ReadSnapshot().OutputDir);
  }

  /// <summary>Validates and resolves a file path, ensuring it's inside the output folder and has a common image extension. Returns null on failure.</summary>
  internal static string NormalizeOutputFilePath(string path, string outputDir, bool requireImage, out string errorCode, out string error)
  {
    // errorCode stays invalid_path for every rejection except a missing file, and it is set to
    // null only on success.
    errorCode = "invalid_path";
    error = null;
    var p = (path ?? string.Empty).Trim();
    if (string.IsNullOrWhiteSpace(p))
    {
      error = "Missing file path.";
      return null;
    }

    var dir = (outputDir ?? string.Empty).Trim();
    if (string.IsNullOrWhiteSpace(dir))
    {
      error = "Please select an output folder first.";
      return null;
    }

    if (p.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || p.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || p.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
    {
      error = "Only local files can be opened.";
      return null;
    }

    if (p.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
    {
      try
      {
        var uri = new Uri(p);
        p = uri.LocalPath;
      }
      catch
      {
        error = "Invalid file URL.";
        return null;
      }
    }

    string full;
    try
    {
      full = Path.GetFullPath(p);
    }
    catch
    {
      error = "Invalid file path.";
      return null;
    }

    // Containment is tested on the fully resolved path, with . and .. segments already collapsed,
    // against the trimmed folder string.
    if (!PathGuard.IsWithinRoot(dir, full))
    {
      error = "Only files inside the output folder can be opened.";
      return null;
    }

    if (!File.Exists(full))
    {
      errorCode = "output_file_not_found";
      error = "File does not exist.";
      return null;
    }

    if (requireImage)
    {
      var ext = Path.GetExtension(full);
      var contentType = ContentTypeProvider.GetContentType(ext);
      if (!ContentTypeProvider.IsCommonWebImage(contentType))
      {
        error = "Unsupported file type.";
        return null;
      }
    }

    errorCode = null;
    return full;
  }
}
