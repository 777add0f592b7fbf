// Stand-in for RhinoCommon (Rhino is not rebuilt here): Rhino's own Layout command, which adds a layout page.
using System.Globalization;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Rhino.Commands
{
    /// <summary>Asks for the layout's name, then the page width and height in document units; an empty answer cancels.</summary>
    internal sealed class LayoutCommand : Command
    {
        public override string EnglishName => "Layout";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            using var getName = new GetString();
            getName.SetCommandPrompt("Layout name");
            if (getName.Get() != GetResult.String)
            {
                return Result.Cancel;
            }

            var name = getName.StringResult();
            if (!TryGetSize("Page width", out var width) || !TryGetSize("Page height", out var height))
            {
                return Result.Cancel;
            }

            doc.Views.AddPageView(name, width, height);
            return Result.Success;
        }

        private static bool TryGetSize(string prompt, out double size)
        {
            while (true)
            {
                using var get = new GetString();
                get.SetCommandPrompt(prompt);
                if (get.Get() != GetResult.String)
                {
                    size = 0;
                    return false;
                }

                if (double.TryParse(get.StringResult(), NumberStyles.Float, CultureInfo.InvariantCulture, out size) && size > 0)
                {
                    return true;
                }

                RhinoApp.WriteLine($"Not a positive number: {get.StringResult()}");
            }
        }
    }
}
