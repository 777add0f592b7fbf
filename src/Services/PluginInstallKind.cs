using Rhino;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;

namespace RhinoBanana.Services;

/// <summary>
/// Unknown covers installs that match neither kind.
/// </summary>
internal enum PluginInstallKind
{
    Yak,
    Development,
    Unknown
}
