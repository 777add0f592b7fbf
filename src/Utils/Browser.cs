using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RhinoBanana.Utils;

public static class Browser
{
    /// <summary>
    /// Open a URL in the user's default browser.
    /// Works cross-platform; falls back to shell specifics if needed.
    /// </summary>
    public static void Open(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the OS default handler; any failure drops to the
            // per-OS commands below.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch
        {
            // Fallback per-OS (and always detached)
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Embedded double quotes are percent-encoded so the URL cannot close the
                    // quoted argument early.
                    var quotedUrl = "\"" + url.Replace("\"", "%22") + "\"";
                    // The empty "" is the window title argument of start; without it a quoted URL
                    // would be taken as the title.
                    Process.Start(new ProcessStartInfo("cmd", $"/c start \"\" {quotedUrl}") { CreateNoWindow = true });
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    Process.Start("open", url);
                }
                else
                {
                    Process.Start("xdg-open", url);
                }
            }
            catch { }
        }
    }
}
