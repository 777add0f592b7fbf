/*
 * Reads one line from a stream one byte at a time, dropping every CR and stopping at LF or at the
 * end of the stream.
 */
using System.IO;
using System.Text;

namespace RhinoBanana.Services.WebServer;

internal static class HttpLineReader
{
    internal static string ReadLine(Stream stream)
    {
        StringBuilder sb = new StringBuilder();
        int b;
        // At end of stream, whatever was read so far is returned, which may be an empty string.
        while ((b = stream.ReadByte()) != -1)
        {
            if (b == '\r')
                continue;
            if (b == '\n')
                break;
            sb.Append((char)b);
        }
        return sb.ToString();
    }
}
