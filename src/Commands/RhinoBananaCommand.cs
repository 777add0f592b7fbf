/*
 * Runs the Rhino command that makes sure the plug-in's web UI server is running and opens the
 * RhinoBanana panel. If anything in that path throws, it asks for the server again and opens its
 * URL in the system browser instead. The command returns Failure only when both the panel path and
 * the browser fallback fail.
 */
using System;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input.Custom;
using RhinoBanana.Utils;
using Command = Rhino.Commands.Command;

namespace RhinoBanana.Commands
{
    public class RhinoBananaCommand : Command
    {
        public override string EnglishName => "RhinoBanana";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Open RhinoBanana panel immediately
            try
            {
                // The returned tuple is discarded; the call is made so that the server is started
                // before the panel is opened.
                var _ = RhinoBananaPlugIn.Instance.GetOrStartWebUiServer();
                Rhino.UI.Panels.OpenPanel(typeof(RhinoBanana.Adapters.RhinoHost.RhinoBananaPanel));
                RhinoApp.WriteLine("RhinoBanana: panel opened.");
                return Result.Success;
            }
            catch (Exception ex)
            {
                // The browser fallback swallows its own exceptions, so the message written below
                // is always the panel path's original error.
                try
                {
                    var (_, url) = RhinoBananaPlugIn.Instance.GetOrStartWebUiServer();
                    RhinoBanana.Utils.Browser.Open(url);
                    RhinoApp.WriteLine($"RhinoBanana: Web UI opened in browser at {url}");
                    return Result.Success;
                }
                catch { }
                RhinoApp.WriteLine($"RhinoBanana: failed to open Web UI: {ex.Message}");
                return Result.Failure;
            }
        }
    }
}
