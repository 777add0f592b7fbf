/*
 * Immutable value pairing a Guid with a preferred color.
 */
using System.Drawing;

namespace RhinoBanana.Adapters.Web;

internal readonly record struct LayerColorRequest(System.Guid Id, Color PreferredColor);
