/*
 * Declares the two file actions, opening a path or revealing it. It also declares contracts for
 * reading and writing the plugin-update enabled flag, and for cancelling an automatic pending
 * update and later restoring it from the cancelled request.
 */
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web.Api;

internal enum FileCommandKind
{
    Open,
    Reveal
}

internal interface IPluginUpdateSettingsStore
{
    bool TryGetEnabled(out bool enabled);
    bool TrySetEnabled(bool enabled);
}

internal interface IPluginUpdateRequestCancellation
{
    bool TryCancelAutomaticPendingUpdate(
        out RhinoBanana.Services.PluginUpdateCoordinator.CancelledAutomaticUpdateRequest cancelledRequest,
        out string error
    );
    bool TryRestoreAutomaticPendingUpdate(
        RhinoBanana.Services.PluginUpdateCoordinator.CancelledAutomaticUpdateRequest cancelledRequest,
        out string error
    );
}
