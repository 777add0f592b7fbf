using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoBanana.Adapters.Storage
{
  /// <summary>
  /// Asynchronous helpers for reading and writing local files.
  /// </summary>
  internal static class AsyncFile
  {
    /// <summary>
    /// Reads an entire file without blocking a web handler thread.
    /// </summary>
    public static Task<byte[]> ReadAllBytesAsync(string path, CancellationToken token)
    {
      // The cancellation token is passed to the framework call, so cancelling stops the read.
      return File.ReadAllBytesAsync(path, token);
    }

    /// <summary>
    /// Writes an entire file without blocking a web handler thread.
    /// </summary>
    public static Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken token)
    {
      // Any existing file is replaced whole; cancellation partway through can leave a partial
      // file.
      return File.WriteAllBytesAsync(path, bytes, token);
    }
  }
}
