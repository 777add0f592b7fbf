// Stand-in for RhinoCommon (Rhino is not rebuilt here): command-line getters, answered by the host's next typed line.
using System.Globalization;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.StandIn;

namespace Rhino.Input
{
    public enum GetResult
    {
        Cancel,
        Nothing,
        Option,
        Point,
        Object,
        String,
    }
}

namespace Rhino.Input.Custom
{
    /// <summary>
    /// Reads the next typed line: an option by its name, an empty line as Enter (Nothing when accepted,
    /// else Cancel), end of input as Esc (Cancel); anything else is left to the getter, which may refuse it and ask again.
    /// </summary>
    public abstract class GetBaseClass : IDisposable
    {
        private readonly List<string> _options = new();
        private string _prompt = string.Empty;
        private bool _acceptNothing;
        private GetResult _result = GetResult.Cancel;
        private int _optionIndex;
        private string _string = string.Empty;
        private Point3d _point;

        public void SetCommandPrompt(string prompt) => _prompt = prompt;

        public void AcceptNothing(bool enable) => _acceptNothing = enable;

        /// <summary>Returns the option's index (from 1), as <see cref="OptionIndex"/> reports it when picked.</summary>
        public int AddOption(string englishOption)
        {
            _options.Add(englishOption);
            return _options.Count;
        }

        public int OptionIndex() => _optionIndex;

        public string StringResult() => _string;

        public Point3d Point() => _point;

        public Result CommandResult() => _result switch
        {
            GetResult.Cancel => Result.Cancel,
            GetResult.Nothing => Result.Nothing,
            _ => Result.Success,
        };

        public void Dispose()
        {
        }

        /// <summary>Asks until a line is taken; <paramref name="accept"/> returns the result for a line, or null with a reason to ask again.</summary>
        private protected GetResult Ask(Func<string, (GetResult? Result, string? Refusal)> accept)
        {
            while (true)
            {
                var options = _options.Count == 0 ? string.Empty : $" ( {string.Join("  ", _options)} )";
                RhinoApp.WriteLine($"{_prompt}{options}:");
                var line = Host.ReadLine();
                if (line == null)
                {
                    return _result = GetResult.Cancel;
                }

                line = line.Trim();
                if (line.Length == 0)
                {
                    return _result = _acceptNothing ? GetResult.Nothing : GetResult.Cancel;
                }

                var option = _options.FindIndex(o => string.Equals(o, line, StringComparison.OrdinalIgnoreCase));
                if (option >= 0)
                {
                    _optionIndex = option + 1;
                    return _result = GetResult.Option;
                }

                var (result, refusal) = accept(line);
                if (result is GetResult taken)
                {
                    return _result = taken;
                }

                RhinoApp.WriteLine(refusal ?? $"Unknown input: {line}");
            }
        }

        private protected void SetString(string value) => _string = value;

        private protected void SetPoint(Point3d value) => _point = value;
    }

    public class GetString : GetBaseClass
    {
        public GetResult Get() => Ask(line =>
        {
            SetString(line);
            return (GetResult.String, null);
        });
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get() => Ask(line => (null, $"Unknown option: {line}"));
    }

    /// <summary>A point is typed as x,y,z (invariant culture).</summary>
    /// <remarks>The stand-in cannot project a typed point onto a constraint object; a constraint only has to exist.</remarks>
    public class GetPoint : GetBaseClass
    {
        public bool Constrain(Curve curve, bool allowPickingPointOffObject) => curve != null;

        public bool Constrain(Surface surface, bool allowPickingPointOffObject) => surface != null;

        public bool Constrain(Mesh mesh, bool allowPickingPointOffObject) => mesh != null;

        public bool Constrain(Brep brep, int wireDensity, int faceIndex, bool allowPickingPointOffObject) => brep != null;

        public bool ConstrainToConstructionPlane(bool throughBasePoint) => true;

        // Snapping and elevator mode steer the mouse; typed points have neither.
        public void PermitObjectSnap(bool permit)
        {
        }

        public void EnableObjectSnapCursors(bool enable)
        {
        }

        public void PermitOrthoSnap(bool permit)
        {
        }

        public void PermitElevatorMode(int permitMode)
        {
        }

        public GetResult Get() => Ask(line =>
        {
            var parts = line.Split(',');
            var values = new double[3];
            if (parts.Length != 3 || !parts.Select((p, i) => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])).All(ok => ok))
            {
                return (null, $"Not a point (x,y,z): {line}");
            }

            SetPoint(new Point3d(values[0], values[1], values[2]));
            return (GetResult.Point, null);
        });
    }

    /// <summary>An object is typed as its id, looked up in the active document and checked against <see cref="GeometryFilter"/>.</summary>
    public class GetObject : GetBaseClass
    {
        private ObjRef? _picked;

        public ObjectType GeometryFilter { get; set; }

        public bool SubObjectSelect { get; set; }

        // Nothing is ever preselected in the stand-in: objects are only picked by typing their id.
        public void EnablePreSelect(bool preSelect, bool ignoreUnacceptablePreselectedObjects)
        {
        }

        public ObjRef Object(int index) =>
            index == 0 && _picked != null ? _picked : throw new ArgumentOutOfRangeException(nameof(index));

        public GetResult Get() => Ask(line =>
        {
            if (!Guid.TryParse(line, out var id))
            {
                return (null, $"Not an object id: {line}");
            }

            var obj = RhinoDoc.ActiveDoc?.Objects.FindId(id);
            if (obj == null)
            {
                return (null, $"No object with id {id}.");
            }

            if (!Accepts(obj.ObjectType))
            {
                return (null, $"Object {id} ({obj.ObjectType}) is not of an accepted type.");
            }

            _picked = new ObjRef(obj);
            return (GetResult.Object, null);
        });

        private bool Accepts(ObjectType type)
        {
            var filter = GeometryFilter;
            if (filter == ObjectType.None || (filter & type) != 0)
            {
                return true;
            }

            // A brep object is what the Surface and PolysrfFilter filters pick.
            return type == ObjectType.Brep && (filter & (ObjectType.Surface | ObjectType.PolysrfFilter)) != 0;
        }
    }
}
