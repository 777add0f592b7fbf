// Stand-in for RhinoCommon (Rhino is not rebuilt here): views, viewports with a plain camera, display modes and captures (no renderer).
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.Serialization;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display;

/// <summary>
/// A viewport's projection as an immutable value: camera frame, frustum (left/right/bottom/top on the
/// near plane for perspective views) and the screen port in pixels.
/// </summary>
internal sealed record ViewportCamera(
    Point3d Location,
    Vector3d Direction,
    Vector3d Up,
    bool IsPerspective,
    double LensLength,
    double Left,
    double Right,
    double Bottom,
    double Top,
    double Near,
    double Far,
    Rectangle ScreenPort)
{
    internal double ScreenPortAspect => ScreenPort.Height == 0 ? 0 : ScreenPort.Width / (double)ScreenPort.Height;

    internal ViewportCamera WithFrustumAspect(double aspect)
    {
        if (!double.IsFinite(aspect) || aspect <= 0)
            return this;
        var centre = (Left + Right) / 2;
        var halfWidth = (Top - Bottom) * aspect / 2;
        return this with { Left = centre - halfWidth, Right = centre + halfWidth };
    }

    /// <summary>A camera at location looking at target; perspective frusta follow the 35 mm lens (24 mm short side).</summary>
    internal static ViewportCamera LookAt(Point3d location, Point3d target, Vector3d upHint, bool perspective, double lens, double parallelHeight, double near, double far, Size size)
    {
        var direction = (target - location).Unitized();
        var right = Vector3d.Cross(direction, upHint).Unitized();
        var up = Vector3d.Cross(right, direction);
        var aspect = size.Height == 0 ? 1 : size.Width / (double)size.Height;
        var halfShort = perspective ? 12.0 * near / lens : parallelHeight / 2;
        var halfHeight = aspect >= 1 ? halfShort : halfShort / aspect;
        var halfWidth = halfHeight * aspect;
        return new ViewportCamera(location, direction, up, perspective, lens, -halfWidth, halfWidth, -halfHeight, halfHeight, near, far,
            new Rectangle(0, 0, size.Width, size.Height));
    }

    /// <summary>Corners of the frustum at the given depth: left-bottom, right-bottom, left-top, right-top.</summary>
    internal Point3d[] CornersAt(double depth)
    {
        var scale = IsPerspective && Near != 0 ? depth / Near : 1.0;
        var right = Vector3d.Cross(Direction, Up);
        var centre = Location + Scaled(Direction, depth);
        var corners = new Point3d[4];
        var index = 0;
        foreach (var y in new[] { Bottom, Top })
        {
            foreach (var x in new[] { Left, Right })
                corners[index++] = centre + Scaled(right, x * scale) + Scaled(Up, y * scale);
        }
        return corners;
    }

    internal double DepthOf(Point3d point)
    {
        var offset = point - Location;
        return offset.X * Direction.X + offset.Y * Direction.Y + offset.Z * Direction.Z;
    }

    private static Vector3d Scaled(Vector3d v, double s) => new(v.X * s, v.Y * s, v.Z * s);
}

public class RhinoViewport
{
    private static readonly Size StandardSize = new(1280, 720);

    internal ViewportCamera Camera;

    internal RhinoViewport(string name, ViewportCamera camera)
    {
        Name = name;
        Camera = camera;
        // Each viewport starts in Shaded, and with no setter it stays there. In Rhino a viewport's
        // display mode can be changed.
        DisplayMode = DisplayModeDescription.GetDisplayMode(DisplayModeDescription.ShadedId)!;
    }

    public string Name { get; }

    /// <summary>The mode a plain capture uses.</summary>
    internal DisplayModeDescription DisplayMode { get; }

    /// <summary>Window size in pixels; resizing keeps the frustum height and follows the new aspect.</summary>
    public Size Size
    {
        get => Camera.ScreenPort.Size;
        set
        {
            var resized = Camera with { ScreenPort = new Rectangle(0, 0, value.Width, value.Height) };
            Camera = value.Height > 0 ? resized.WithFrustumAspect(resized.ScreenPortAspect) : resized;
        }
    }

    public double ScreenPortAspect => Camera.ScreenPortAspect;

    public bool IsPerspectiveProjection => Camera.IsPerspective;

    public double Camera35mmLensLength
    {
        get => Camera.LensLength;
        set
        {
            if (!double.IsFinite(value) || value <= 0)
                return;
            var factor = Camera.IsPerspective ? Camera.LensLength / value : 1.0;
            Camera = Camera with
            {
                LensLength = value,
                Left = Camera.Left * factor,
                Right = Camera.Right * factor,
                Bottom = Camera.Bottom * factor,
                Top = Camera.Top * factor,
            };
        }
    }

    public Point3d[] GetNearRect() => Camera.CornersAt(Camera.Near);

    public Point3d[] GetFarRect() => Camera.CornersAt(Camera.Far);

    /// <summary>Distance of the point in front of the camera, along the view direction.</summary>
    public bool GetDepth(Point3d point, out double distance)
    {
        distance = Camera.DepthOf(point);
        return double.IsFinite(distance);
    }

    /// <summary>Takes over the projection's camera and frustum; the viewport keeps its own window size.</summary>
    public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation)
    {
        if (projection is null)
            return false;
        // The updateTargetLocation argument is ignored here, because this camera keeps no target
        // point. In Rhino, true moves the target so that it lies along the new camera direction.
        Camera = projection.Camera with { ScreenPort = Camera.ScreenPort };
        return true;
    }

    internal static RhinoViewport CreateStandard(string name)
    {
        var origin = Point3d.Origin;
        var camera = name switch
        {
            "Top" => ViewportCamera.LookAt(new Point3d(0, 0, 1000), origin, new Vector3d(0, 1, 0), false, 50, 100, 1, 2000, StandardSize),
            "Front" => ViewportCamera.LookAt(new Point3d(0, -1000, 0), origin, Vector3d.ZAxis, false, 50, 100, 1, 2000, StandardSize),
            "Right" => ViewportCamera.LookAt(new Point3d(1000, 0, 0), origin, Vector3d.ZAxis, false, 50, 100, 1, 2000, StandardSize),
            _ => ViewportCamera.LookAt(new Point3d(300, -300, 250), origin, Vector3d.ZAxis, true, 50, 100, 1, 2000, StandardSize),
        };
        return new RhinoViewport(name, camera);
    }

    internal static RhinoViewport CreatePage(string name, double pageWidth, double pageHeight)
    {
        var height = 720;
        var width = Math.Max(1, (int)Math.Round(height * pageWidth / pageHeight));
        var centre = new Point3d(pageWidth / 2, pageHeight / 2, 0);
        var camera = ViewportCamera.LookAt(new Point3d(centre.X, centre.Y, 100), centre, new Vector3d(0, 1, 0), false, 50, pageHeight, 1, 200, new Size(width, height));
        return new RhinoViewport(name, camera);
    }
}

public class RhinoView
{
    internal RhinoView(RhinoViewport mainViewport)
    {
        MainViewport = mainViewport;
    }

    public RhinoViewport MainViewport { get; }

    /// <summary>
    /// This is always the main viewport here. In Rhino, a page view whose detail is active gives
    /// that detail's viewport.
    /// </summary>
    public RhinoViewport ActiveViewport => MainViewport;

    // Nothing is drawn: the view has no window.
    public void Redraw()
    {
    }

    /// <summary>
    /// A plain capture here always uses the Shaded background, since each viewport stays in Shaded.
    /// Rhino captures with whatever display mode the view currently has.
    /// </summary>
    public Bitmap? CaptureToBitmap(Size size) => CaptureToBitmap(size, ActiveViewport.DisplayMode);

    public Bitmap? CaptureToBitmap(Size size, DisplayModeDescription mode) =>
        mode is null ? null : CaptureToBitmap(size, mode.DisplayAttributes);

    /// <summary>A bitmap of exactly the asked size filled with the attributes' background (nothing is rendered).</summary>
    public Bitmap? CaptureToBitmap(Size size, DisplayPipelineAttributes attributes)
    {
        if (attributes is null)
            return null;
        attributes.GetFill(out var background, out _, out _, out _);
        return FilledBitmap(size, background);
    }

    // System.Drawing.Common 6 also runs on Linux (libgdiplus) once System.Drawing.EnableUnixSupport is on.
#pragma warning disable CA1416
    internal static Bitmap? FilledBitmap(Size size, Color colour)
    {
        if (size.Width <= 0 || size.Height <= 0)
            return null;
        var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
            graphics.Clear(colour);
        return bitmap;
    }
#pragma warning restore CA1416
}

public class RhinoPageView : RhinoView
{
    internal RhinoPageView(string pageName, double pageWidth, double pageHeight, int pageNumber)
        : base(RhinoViewport.CreatePage(pageName, pageWidth, pageHeight))
    {
        PageName = pageName;
        PageWidth = pageWidth;
        PageHeight = pageHeight;
        PageNumber = pageNumber;
    }

    public string PageName { get; set; }
    public double PageWidth { get; }
    public double PageHeight { get; }
    public int PageNumber { get; }
    /// <summary>
    /// This is always empty here. In Rhino it is the name of the page's paper size.
    /// </summary>
    public string PaperName { get; } = string.Empty;
    /// <summary>Pages here have no details, so the page itself is always active.</summary>
    public bool PageIsActive => true;
    public Guid ActiveDetailId => Guid.Empty;

    /// <summary>A bitmap of the asked size filled with the page's display background (grey when asked).</summary>
    public Bitmap? GetPreviewImage(Size size, bool grayScale)
    {
        MainViewport.DisplayMode.DisplayAttributes.GetFill(out var background, out _, out _, out _);
        if (grayScale)
        {
            var grey = (int)Math.Round(0.299 * background.R + 0.587 * background.G + 0.114 * background.B);
            background = Color.FromArgb(background.A, grey, grey, grey);
        }
        return FilledBitmap(size, background);
    }
}

public class DisplayModeDescription
{
    private static readonly Guid ShadedModeId = new("3b8a3e2f-6c1d-4f0e-9a57-1d2c4b6e8f01");
    private static readonly Guid RenderedModeId = new("3b8a3e2f-6c1d-4f0e-9a57-1d2c4b6e8f02");
    private static readonly object Gate = new();
    /// <summary>
    /// Only Shaded and Rendered exist at start here, so looking up another built-in Rhino mode such
    /// as Wireframe or Ghosted by name gives null.
    /// </summary>
    private static readonly List<DisplayModeDescription> Modes = new()
    {
        new DisplayModeDescription(ShadedModeId, "Shaded", Color.FromArgb(190, 190, 190)),
        new DisplayModeDescription(RenderedModeId, "Rendered", Color.FromArgb(255, 255, 255)),
    };

    private DisplayModeDescription(Guid id, string name, DisplayPipelineAttributes attributes)
    {
        Id = id;
        EnglishName = name;
        DisplayAttributes = attributes;
    }

    private DisplayModeDescription(Guid id, string name, Color background)
        : this(id, name, new DisplayPipelineAttributes())
    {
        DisplayAttributes.SetFill(background);
    }

    public static Guid ShadedId => ShadedModeId;
    public static Guid RenderedId => RenderedModeId;

    public Guid Id { get; }
    public string EnglishName { get; }
    /// <summary>
    /// This is the English name here. In Rhino it is the mode's name in the interface language.
    /// </summary>
    public string LocalName => EnglishName;
    public DisplayPipelineAttributes DisplayAttributes { get; }
    public bool InMenu { get; set; } = true;
    public bool PipelineLocked { get; set; }

    public static DisplayModeDescription? GetDisplayMode(Guid id)
    {
        lock (Gate)
            return Modes.Find(m => m.Id == id);
    }

    public static DisplayModeDescription? FindByName(string englishName)
    {
        lock (Gate)
            return Modes.Find(m => string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
    }

    public static DisplayModeDescription[] GetDisplayModes()
    {
        lock (Gate)
            return Modes.ToArray();
    }

    /// <summary>Built-in modes cannot be deleted.</summary>
    public static bool DeleteDisplayMode(Guid id)
    {
        if (id == ShadedModeId || id == RenderedModeId)
            return false;
        lock (Gate)
            return Modes.RemoveAll(m => m.Id == id) > 0;
    }

    /// <summary>
    /// Registers a mode from a settings file: its name from the first "EnglishName=" or "Name=" line
    /// (else the file name), its attributes copied from Shaded. Guid.Empty when the file cannot be read.
    /// </summary>
    public static Guid ImportFromFile(string filename)
    {
        string[] lines;
        try
        {
            lines = File.ReadAllLines(filename);
        }
        catch (Exception)
        {
            return Guid.Empty;
        }
        var name = FindSetting(lines, "EnglishName") ?? FindSetting(lines, "Name") ?? System.IO.Path.GetFileNameWithoutExtension(filename);
        var shaded = GetDisplayMode(ShadedModeId)!;
        var mode = new DisplayModeDescription(Guid.NewGuid(), name, shaded.DisplayAttributes.Copy());
        lock (Gate)
            Modes.Add(mode);
        return mode.Id;
    }

    public static bool UpdateDisplayMode(DisplayModeDescription displayMode)
    {
        if (displayMode is null)
            return false;
        lock (Gate)
        {
            var index = Modes.FindIndex(m => m.Id == displayMode.Id);
            if (index < 0)
                return false;
            Modes[index] = displayMode;
            return true;
        }
    }

    private static string? FindSetting(string[] lines, string key)
    {
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                var value = trimmed[(key.Length + 1)..].Trim();
                if (value.Length > 0)
                    return value;
            }
        }
        return null;
    }
}

public class DisplayPipelineAttributes
{
    private const string FillKey = "Fill";

    private Color[] _fill = { Color.White, Color.White, Color.White, Color.White };

    public DisplayPipelineAttributes()
    {
    }

    /// <summary>Rebuilds a copy from <see cref="GetObjectData"/>: every public settable property and the fill.</summary>
    protected DisplayPipelineAttributes(SerializationInfo info, StreamingContext context)
    {
        foreach (var property in SettableProperties(GetType()))
            property.SetValue(this, info.GetValue(property.Name, property.PropertyType));
        _fill = (Color[])((Color[])info.GetValue(FillKey, typeof(Color[]))!).Clone();
        var view = (bool[])info.GetValue(nameof(ViewSpecificAttributes), typeof(bool[]))!;
        ViewSpecificAttributes.Read(view);
    }

    public bool CastShadows { get; set; } = true;
    public Color CurveColor { get; set; } = Color.Black;
    public int CurveThickness { get; set; } = 1;
    public bool DisableConduits { get; set; }
    public bool DisableTransparency { get; set; }
    public bool IgnoreHighlights { get; set; }
    public bool LockedObjectsDrawBehindOthers { get; set; }
    public bool ShadeVertexColors { get; set; }
    public bool ShadingEnabled { get; set; } = true;
    public bool ShowAnnotations { get; set; } = true;
    public bool ShowClippingPlanes { get; set; } = true;
    public bool ShowCurves { get; set; } = true;
    public bool ShowGrips { get; set; } = true;
    public bool ShowIsoCurves { get; set; } = true;
    public bool ShowLights { get; set; } = true;
    public bool ShowPointClouds { get; set; } = true;
    public bool ShowPoints { get; set; } = true;
    public bool ShowSurfaceEdges { get; set; } = true;
    public bool ShowTangentEdges { get; set; } = true;
    public bool ShowTangentSeams { get; set; } = true;
    public bool ShowText { get; set; } = true;
    public bool UseAssignedObjectMaterial { get; set; } = true;
    public bool UseCustomObjectColor { get; set; }
    public bool UseCustomObjectMaterial { get; set; }
    public bool UseSingleCurveColor { get; set; }
    public bool XrayAllObjects { get; set; }

    public ViewDisplayAttributes ViewSpecificAttributes { get; private set; } = new();

    public void SetFill(Color singleColor) => _fill = new[] { singleColor, singleColor, singleColor, singleColor };

    public void GetFill(out Color topLeft, out Color bottomLeft, out Color topRight, out Color bottomRight)
    {
        topLeft = _fill[0];
        bottomLeft = _fill[1];
        topRight = _fill[2];
        bottomRight = _fill[3];
    }

    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        foreach (var property in SettableProperties(GetType()))
            info.AddValue(property.Name, property.GetValue(this), property.PropertyType);
        info.AddValue(FillKey, _fill.Clone(), typeof(Color[]));
        info.AddValue(nameof(ViewSpecificAttributes), ViewSpecificAttributes.Write(), typeof(bool[]));
    }

    internal DisplayPipelineAttributes Copy()
    {
        var copy = (DisplayPipelineAttributes)MemberwiseClone();
        copy._fill = (Color[])_fill.Clone();
        copy.ViewSpecificAttributes = new ViewDisplayAttributes();
        copy.ViewSpecificAttributes.Read(ViewSpecificAttributes.Write());
        return copy;
    }

    private static IEnumerable<PropertyInfo> SettableProperties(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.SetMethod is { IsPublic: true } && p.GetIndexParameters().Length == 0);

    public sealed class ViewDisplayAttributes
    {
        public bool BlendGrid { get; set; }
        public bool DrawGrid { get; set; } = true;
        public bool DrawGridAxes { get; set; } = true;
        public bool DrawTransparentGridPlane { get; set; }
        public bool DrawWorldAxes { get; set; } = true;
        public bool DrawZAxis { get; set; }
        public bool ShowGridOnTop { get; set; }
        public bool UseDocumentGrid { get; set; } = true;

        internal bool[] Write() => new[] { BlendGrid, DrawGrid, DrawGridAxes, DrawTransparentGridPlane, DrawWorldAxes, DrawZAxis, ShowGridOnTop, UseDocumentGrid };

        internal void Read(bool[] values)
        {
            (BlendGrid, DrawGrid, DrawGridAxes, DrawTransparentGridPlane) = (values[0], values[1], values[2], values[3]);
            (DrawWorldAxes, DrawZAxis, ShowGridOnTop, UseDocumentGrid) = (values[4], values[5], values[6], values[7]);
        }
    }
}

/// <summary>
/// A depth buffer the size of the viewport's screen port. Nothing is rendered here, so every pixel
/// holds the far-plane depth; the buffer's range is the viewport's near to far distance.
/// </summary>
public class ZBufferCapture : IDisposable
{
    private readonly float _near;
    private readonly float _far;
    private readonly int _width;
    private readonly int _height;

    public ZBufferCapture(RhinoViewport viewport)
    {
        var camera = viewport.Camera;
        _near = (float)camera.Near;
        _far = (float)camera.Far;
        _width = Math.Abs(camera.ScreenPort.Width);
        _height = Math.Abs(camera.ScreenPort.Height);
    }

    // The display mode and what is shown cannot change depths where nothing is drawn.
    public void SetDisplayMode(Guid modeId) { }
    public void ShowIsocurves(bool on) { }
    public void ShowMeshWires(bool on) { }
    public void ShowCurves(bool on) { }
    public void ShowPoints(bool on) { }
    public void ShowText(bool on) { }
    public void ShowAnnotations(bool on) { }
    public void ShowLights(bool on) { }

    public float MinZ() => _near;
    public float MaxZ() => _far;

    /// <summary>Depth at a pixel; NaN outside the screen port.</summary>
    public float ZValueAt(int x, int y) =>
        x >= 0 && y >= 0 && x < _width && y < _height ? _far : float.NaN;

    public void Dispose()
    {
    }
}
