/*
 * Computes the plugin's current storage usage, and the scan can be stopped through the
 * cancellation token.
 */
using RhinoBanana.Domain.Contracts.Generated;
using System.Threading;

namespace RhinoBanana.Services;

internal interface IPluginStorageUsageService
{
    PluginStorageUsageResponse ScanCurrent(CancellationToken token);
}
