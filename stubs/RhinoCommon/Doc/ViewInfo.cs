// Stand-in for RhinoCommon (Rhino is not rebuilt here): saved views and copies of a viewport's camera.
using System.Drawing;
using Rhino.Display;

namespace Rhino.DocObjects;

public class ViewInfo
{
    internal ViewInfo(string name, ViewportInfo viewport)
    {
        Name = name;
        Viewport = viewport;
    }

    public string Name { get; }

    public ViewportInfo Viewport { get; }
}

/// <summary>A value copy of a viewport's projection: camera, frustum and screen port.</summary>
public class ViewportInfo
{
    internal ViewportCamera Camera;

    internal ViewportInfo(ViewportCamera camera)
    {
        Camera = camera;
    }

    public ViewportInfo(RhinoViewport rhinoViewport)
    {
        Camera = rhinoViewport.Camera;
    }

    public ViewportInfo(ViewportInfo other)
    {
        Camera = other.Camera;
    }

    public Rectangle ScreenPort => Camera.ScreenPort;

    public double ScreenPortAspect => Camera.ScreenPortAspect;

    /// <summary>Width over height of the frustum; setting it keeps the height and centre and changes the width.</summary>
    public double FrustumAspect
    {
        set => Camera = Camera.WithFrustumAspect(value);
    }

    public bool SetScreenPort(Rectangle windowRectangle)
    {
        if (windowRectangle.Width == 0 || windowRectangle.Height == 0)
            return false;
        Camera = Camera with { ScreenPort = windowRectangle };
        return true;
    }
}
