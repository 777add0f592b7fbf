/*
 * Helpers for an interactive GetPoint that picks a spot on a host object.
 * ConfigureHostPlacementGetPoint turns off the construction-plane constraint, object snaps, snap
 * cursors and ortho, and sets elevator mode to 0, so the pick is not pulled off the host.
 * TryConstrainPointToHostGeometry then restricts the point to whatever geometry the host reference
 * yields. Every RhinoCommon call sits in its own empty catch, so one call that throws does not
 * stop the ones after it.
 */
using System.Diagnostics.CodeAnalysis;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RhinoBanana.Adapters.Web;

internal static class ModelAssetPlacementService
{
    /// <summary>
    /// Tries the host's geometry kinds in a fixed order: extrusion as a split brep, surface, mesh,
    /// brep, extrusion via Geometry(), then curve. An exception moves on to the next kind. The
    /// first kind that yields a non-null object decides the result, even when its Constrain call
    /// returns false.
    /// </summary>
    internal static bool TryConstrainPointToHostGeometry(
        [NotNull] GetPoint getPoint,
        ObjRef hostRef)
    {
        // The [NotNull] annotation does not enforce anything at run time, hence the explicit
        // check.
        if (getPoint is null || hostRef is null)
        {
            return false;
        }

        if (TryConstrainPointToHostExtrusion(getPoint, hostRef))
        {
            return true;
        }

        try
        {
            var surface = hostRef.Surface();
            if (surface is not null)
            {
                return getPoint.Constrain(surface, false);
            }
        }
        catch
        {
        }

        try
        {
            var mesh = hostRef.Mesh();
            if (mesh is not null)
            {
                return getPoint.Constrain(mesh, false);
            }
        }
        catch
        {
        }

        try
        {
            var brep = hostRef.Brep();
            if (brep is not null)
            {
                return getPoint.Constrain(brep, -1, -1, false);
            }
        }
        catch
        {
        }

        try
        {
            if (hostRef.Geometry() is Extrusion extrusion)
            {
                var brep = extrusion.ToBrep();
                if (brep is not null)
                {
                    return getPoint.Constrain(brep, -1, -1, false);
                }
            }
        }
        catch
        {
        }

        try
        {
            var curve = hostRef.Curve();
            if (curve is not null)
            {
                return getPoint.Constrain(curve, false);
            }
        }
        catch
        {
        }

        // Reached when no representation could be obtained, such as for a point object.
        return false;
    }

    internal static void ConfigureHostPlacementGetPoint([NotNull] GetPoint getPoint)
    {
        if (getPoint is null)
        {
            return;
        }

        try
        {
            getPoint.ConstrainToConstructionPlane(false);
        }
        catch
        {
        }

        try
        {
            getPoint.PermitObjectSnap(false);
        }
        catch
        {
        }

        try
        {
            getPoint.EnableObjectSnapCursors(false);
        }
        catch
        {
        }

        try
        {
            getPoint.PermitOrthoSnap(false);
        }
        catch
        {
        }

        try
        {
            getPoint.PermitElevatorMode(0);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads the extrusion from the object's own geometry first, then falls back to
    /// ObjRef.Geometry(). It converts the extrusion to a brep with kinky faces split and reports
    /// true only if Constrain succeeds. A false result lets the caller go on to the other geometry
    /// kinds.
    /// </summary>
    private static bool TryConstrainPointToHostExtrusion(
        [NotNull] GetPoint getPoint,
        ObjRef hostRef)
    {
        if (getPoint is null || hostRef is null)
        {
            return false;
        }

        Extrusion? extrusion = null;

        try
        {
            extrusion = hostRef.Object()?.Geometry as Extrusion;
        }
        catch
        {
            extrusion = null;
        }

        if (extrusion is null)
        {
            try
            {
                extrusion = hostRef.Geometry() as Extrusion;
            }
            catch
            {
                extrusion = null;
            }
        }

        if (extrusion is null)
        {
            return false;
        }

        try
        {
            var brep = extrusion.ToBrep(splitKinkyFaces: true);
            if (brep is not null && getPoint.Constrain(brep, -1, -1, false))
            {
                return true;
            }
        }
        catch
        {
        }

        return false;
    }
}
