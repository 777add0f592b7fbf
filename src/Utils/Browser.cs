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

    /// <summary>
    /// Show a file in the platform's file manager: selected in Explorer or Finder, or its
    /// containing folder opened through xdg-open elsewhere.
    /// </summary>
    public static void Reveal(string filePath)
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{filePath}\"") { UseShellExecute = false });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Process.Start("open", new[] { "-R", filePath });
            }
            else
            {
                Process.Start("xdg-open", new[] { System.IO.Path.GetDirectoryName(filePath) ?? filePath });
            }
        }
        catch { }
    }
}
