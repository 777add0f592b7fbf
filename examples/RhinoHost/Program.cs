// The host's part, as Rhino does it: open the model, load the plug-in, then run the typed command lines.
using Rhino;
using Rhino.StandIn;

Host.ClaimUiThread();
// A desktop always has its app-data folder; a fresh XDG_CONFIG_HOME may not exist yet.
Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
RhinoDoc.ActiveDoc = args.Length > 0 ? RhinoDoc.OpenHeadless(args[0]) : RhinoDoc.CreateHeadless(null);
if (Host.Load(new RhinoBanana.RhinoBananaPlugIn()) != Rhino.PlugIns.LoadReturnCode.Success)
{
    return 1;
}

while (true)
{
    Host.RaiseIdle();
    // Waiting here drains the UI queue, so web requests are served meanwhile.
    var line = Host.ReadLine()?.Trim();
    if (line == null || line.TrimStart('-', '_').Equals("Exit", StringComparison.OrdinalIgnoreCase))
    {
        break;
    }

    if (line.Length > 0)
    {
        RhinoApp.RunScript(line, false);
    }
}

Host.Shutdown();
return 0;
