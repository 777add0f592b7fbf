/*
 * Handles plugin uninstall through a coordinator. GET returns the coordinator's info, POST
 * schedules the uninstall, and every other method gets 405. The parameterless constructor uses
 * PluginUninstallCoordinator.Shared.
 */
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Api;

/// <summary>GET/POST plugin uninstall.</summary>
internal sealed class PluginUninstallEndpoint : ApiEndpointBase
{
    private readonly IPluginUninstallCoordinator _coordinator;

    internal PluginUninstallEndpoint()
        : this(PluginUninstallCoordinator.Shared)
    {
    }

    internal PluginUninstallEndpoint(IPluginUninstallCoordinator coordinator)
    {
        _coordinator = coordinator;
    }

    protected override async System.Threading.Tasks.Task HandleCoreAsync(System.IO.Stream stream, HttpRequest request, System.Threading.CancellationToken token)
    {
        // GET is checked first and only reads info, so it never schedules anything.
        if (request.IsGet)
        {
            await ApiEndpointBase.WriteJsonDataEnvelopeAsync(stream, 200, "OK", _coordinator.GetInfo()).ConfigureAwait(false);
            return;
        }

        if (!request.IsPost)
        {
            await HttpResponseWriter.WriteResponseAsync(stream, 405, "Method Not Allowed", "").ConfigureAwait(false);
            return;
        }

        PluginUninstallScheduleResult schedule = _coordinator.Schedule();
        // A failed schedule is answered with 409 Conflict and the code
        // plugin_uninstall_schedule_failed. The coordinator's error is used, or a fixed message if
        // the error is null.
        if (!schedule.Success)
        {
            await ApiEndpointBase.WriteJsonErrorEnvelopeAsync(
                stream,
                409,
                "Conflict",
                "plugin_uninstall_schedule_failed",
                schedule.Error ?? "Unable to schedule RhinoBanana uninstall.").ConfigureAwait(false);
            return;
        }

        // On success the scheduled flag, the exit requirement, the target Rhino versions and the
        // message are copied from the schedule result into the response.
        await ApiEndpointBase.WriteJsonDataEnvelopeAsync(stream, 200, "OK", new SchedulePluginUninstallResponse
        {
            Scheduled = schedule.Scheduled,
            RequiresExit = schedule.RequiresExit,
            TargetRhinoVersions = schedule.TargetRhinoVersions,
            Message = schedule.Message
        }).ConfigureAwait(false);
    }
}
