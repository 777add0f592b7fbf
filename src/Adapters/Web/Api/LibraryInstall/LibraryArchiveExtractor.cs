/*
 * Unpacks a ZIP or a zstd-compressed tar archive into a destination folder. Byte input is wrapped
 * in a read-only memory stream. A seekable stream whose first four bytes match a ZIP signature
 * goes to the ZIP path, and everything else is treated as tar.zst. Each entry path is resolved
 * against the full destination root, and the first entry that PathGuard places outside it stops
 * extraction with an error. Exceptions are caught and returned as error text with false. Files
 * written before a failure stay on disk.
 */
using System;
using System.IO;
using System.IO.Compression;
using SharpCompress.Common;
using SharpCompress.Readers;
using ZstdSharp;

namespace RhinoBanana.Adapters.Web.Api.LibraryInstall
{
  internal static class LibraryArchiveExtractor
  {
    internal static bool TryExtractArchiveBytes(byte[] archiveBytes, string destinationRoot, out string error)
    {
      error = null;
      if (archiveBytes is null || archiveBytes.Length == 0)
      {
        error = "Archive is empty.";
        return false;
      }

      using var memoryStream = new MemoryStream(archiveBytes, writable: false);
      return TryExtractArchiveStream(memoryStream, destinationRoot, out error);
    }

    internal static bool TryExtractArchiveStream(Stream archiveStream, string destinationRoot, out string error)
    {
      error = null;
      if (archiveStream is null)
      {
        error = "Archive stream is missing.";
        return false;
      }

      if (string.IsNullOrWhiteSpace(destinationRoot))
      {
        error = "Destination folder is required.";
        return false;
      }

      try
      {
        // The root is made absolute and created up front, so entry paths are resolved against it
        // and an archive with no entries still leaves the folder in place.
        var root = Path.GetFullPath(destinationRoot);
        Directory.CreateDirectory(root);
        if (LooksLikeZip(archiveStream))
        {
          return TryExtractZip(archiveStream, root, out error);
        }

        return TryExtractTarZst(archiveStream, root, out error);
      }
      catch (Exception ex)
      {
        error = ex.Message;
        return false;
      }
    }

    private static bool LooksLikeZip(Stream stream)
    {
      // A non-seekable stream cannot be peeked and restored, so it is assumed not to be ZIP and
      // goes to the tar.zst path.
      if (!stream.CanSeek)
      {
        return false;
      }

      var position = stream.Position;
      try
      {
        if (stream.Length - stream.Position < 4)
        {
          return false;
        }

        var b1 = stream.ReadByte();
        var b2 = stream.ReadByte();
        var b3 = stream.ReadByte();
        var b4 = stream.ReadByte();
        return b1 == 'P' && b2 == 'K'
          && (b3 == 0x03 || b3 == 0x05 || b3 == 0x07)
          && (b4 == 0x04 || b4 == 0x06 || b4 == 0x08);
      }
      finally
      {
        // Restoring the position lets the chosen extractor read from the same starting point the
        // check began at.
        stream.Position = position;
      }
    }

    private static bool TryExtractZip(Stream archiveStream, string root, out string error)
    {
      error = null;
      try
      {
        // leaveOpen keeps the caller's stream alive past this archive, because the caller owns and
        // disposes it.
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, leaveOpen: true);
        foreach (var entry in archive.Entries)
        {
          var normalizedPath = NormalizeEntryPath(entry.FullName);
          if (string.IsNullOrWhiteSpace(normalizedPath))
          {
            continue;
          }

          // A ZIP entry name ending in "/" denotes a directory and only creates that folder.
          if (normalizedPath.EndsWith("/", StringComparison.Ordinal))
          {
            var directory = ResolveSafeTargetPath(root, normalizedPath, out error);
            if (directory is null)
            {
              return false;
            }

            Directory.CreateDirectory(directory);
            continue;
          }

          var filePath = ResolveSafeTargetPath(root, normalizedPath, out error);
          if (filePath is null)
          {
            return false;
          }

          var parent = Path.GetDirectoryName(filePath);
          if (string.IsNullOrWhiteSpace(parent))
          {
            error = "Invalid archive entry: " + normalizedPath;
            return false;
          }

          Directory.CreateDirectory(parent);

          using var input = entry.Open();
          using var output = File.Create(filePath);
          input.CopyTo(output);
        }

        return true;
      }
      catch (Exception ex)
      {
        error = ex.Message;
        return false;
      }
    }

    private static bool TryExtractTarZst(Stream archiveStream, string root, out string error)
    {
      error = null;
      try
      {
        // The zstd stream wraps the archive, and ReaderFactory then chooses a reader for the
        // decompressed contents.
        using var zstdStream = new DecompressionStream(archiveStream, 0, true, true);
        var readerOptions = new ReaderOptions();
        readerOptions.LeaveStreamOpen = false;
        using var reader = ReaderFactory.OpenReader(zstdStream, readerOptions);
        while (reader.MoveToNextEntry())
        {
          var entry = reader.Entry;
          if (entry is null)
          {
            continue;
          }

          var normalizedPath = NormalizeEntryPath(entry.Key ?? string.Empty);
          if (string.IsNullOrWhiteSpace(normalizedPath))
          {
            continue;
          }

          // Any entry whose path contains "@PaxHeader" (any case) is skipped, so tar
          // extended-header records are never written out as files.
          if (IsTarPaxHeader(normalizedPath))
          {
            continue;
          }

          if (entry.IsDirectory)
          {
            var directory = ResolveSafeTargetPath(root, normalizedPath, out error);
            if (directory is null)
            {
              return false;
            }

            Directory.CreateDirectory(directory);
            continue;
          }

          var filePath = ResolveSafeTargetPath(root, normalizedPath, out error);
          if (filePath is null)
          {
            return false;
          }

          var parent = Path.GetDirectoryName(filePath);
          if (string.IsNullOrWhiteSpace(parent))
          {
            error = "Invalid archive entry: " + normalizedPath;
            return false;
          }

          Directory.CreateDirectory(parent);
          using var output = File.Create(filePath);
          reader.WriteEntryTo(output);
        }

        return true;
      }
      catch (Exception ex)
      {
        error = ex.Message;
        return false;
      }
    }

    /// <summary>
    /// Backslashes become forward slashes, so entries named either way resolve identically.
    /// </summary>
    private static string NormalizeEntryPath(string raw)
    {
      return (raw ?? string.Empty).Replace('\\', '/').Trim();
    }

    private static bool IsTarPaxHeader(string entryPath)
    {
      if (string.IsNullOrWhiteSpace(entryPath))
      {
        return false;
      }

      return entryPath.IndexOf("@PaxHeader", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string ResolveSafeTargetPath(string root, string entryPath, out string error)
    {
      error = null;
      // Leading slashes are removed so that Path.Combine does not treat the entry as rooted and
      // discard the destination root.
      var trimmed = entryPath.TrimStart('/');
      // GetFullPath collapses "." and ".." segments before the PathGuard check. For example,
      // "../x" resolves beside the root rather than inside it.
      var combined = Path.GetFullPath(Path.Combine(root, trimmed.Replace('/', Path.DirectorySeparatorChar)));
      if (!PathGuard.IsWithinRoot(root, combined))
      {
        error = "Archive entry is outside destination: " + entryPath;
        return null;
      }

      return combined;
    }
  }
}
