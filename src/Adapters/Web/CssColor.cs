using System.Drawing;

namespace RhinoBanana.Adapters.Web;

/// <summary>
/// Represents a named CSS color.
/// </summary>
internal readonly record struct CssColor(string Name, Color Color);
