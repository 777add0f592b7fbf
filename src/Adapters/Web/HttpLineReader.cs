/*
 * Reads one line from a stream byte by byte, turning each byte into the char with the same code,
 * so UTF-8 is not decoded.
 */
using System.IO;
using System.Text;

namespace RhinoBanana.Adapters.Web;

/// <summary>
/// Provides shared line-based reading helpers for HTTP-lite parsing.
/// </summary>
internal static class HttpLineReader
{
    internal static bool TryReadLine(Stream stream, int maxChars, out string line)
    {
        line = string.Empty;

        if (stream is null || maxChars <= 0)
        {
            return false;
        }

        var sb = new StringBuilder();
        int value;

        while ((value = stream.ReadByte()) != -1)
        {
            if (value == '\r')
            {
                continue;
            }

            if (value == '\n')
            {
                break;
            }

            // Fails once a char would go past maxChars: with maxChars 3, "abc" passes and "abcd"
            // fails.
            if (sb.Length >= maxChars)
            {
                return false;
            }

            sb.Append((char)value);
        }

        // End of stream also ends the line, so an exhausted stream yields true with an empty line.
        line = sb.ToString();
        return true;
    }
}
