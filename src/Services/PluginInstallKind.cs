/*
 * Classifies how the plugin was installed: through Yak, as a development build, or unknown.
 */
namespace RhinoBanana.Services;

internal enum PluginInstallKind
{
    Yak,
    Development,
    Unknown
}
