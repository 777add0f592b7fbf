/*
 * Reports uninstall information and schedules the plugin's uninstall, returning the scheduling
 * result.
 */
using RhinoBanana.Domain.Contracts.Generated;

namespace RhinoBanana.Services;

internal interface IPluginUninstallCoordinator
{
    PluginUninstallInfoResponse GetInfo();

    PluginUninstallScheduleResult Schedule();
}
