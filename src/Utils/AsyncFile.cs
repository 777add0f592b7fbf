/*
 * Thin wrappers that pass the path, bytes and cancellation token straight through to File's async
 * read and write methods.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoBanana.Utils;

internal static class AsyncFile
{
    public static Task<byte[]> ReadAllBytesAsync(string path, CancellationToken token)
        => File.ReadAllBytesAsync(path, token);

    public static Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken token)
        => File.WriteAllBytesAsync(path, bytes, token);
}
