using System.Collections.Generic;

namespace RhinoBanana.Services;

/// <summary>
/// What PluginInstallLocator found: the install kind and, for a package install, the Rhino major
/// versions it belongs to.
/// </summary>
internal sealed class PluginInstallInspection
{
    public PluginInstallKind InstallKind { get; init; }
    public List<int> TargetRhinoVersions { get; init; } = new();
}
