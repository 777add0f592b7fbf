/*
 * Immutable value pairing a Guid with a color, hex text and name.
 */
using System.Drawing;

namespace RhinoBanana.Adapters.Web;

internal readonly record struct LayerColorAssignment(System.Guid Id, Color Color, string Hex, string Name);
