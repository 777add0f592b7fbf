// Stand-in for RhinoCommon (Rhino is not rebuilt here): the Eto platform Rhino provides, with just the folder and file dialogs, asked on the host's console.
using System.Runtime.CompilerServices;
using Eto;
using Eto.Forms;

namespace Rhino.StandIn
{
    internal sealed class ConsolePlatform : Platform
    {
        private ConsolePlatform()
        {
            Add<SelectFolderDialog.IHandler>(() => new SelectFolderDialogHandler());
            Add<OpenFileDialog.IHandler>(() => new OpenFileDialogHandler());
        }

        public override string ID => "RhinoStandInConsole";

        public override bool IsDesktop => true;

        // Rhino sets up its Eto platform before any plug-in runs; here that is when this assembly loads.
#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Register()
        {
            if (Platform.Instance == null)
            {
                Platform.Initialize(new ConsolePlatform());
            }
        }

        /// <summary>Asks on the console; the typed line is the answer, an empty line (or end of input) cancels.</summary>
        internal static string? Ask(string? title, string what)
        {
            RhinoApp.WriteLine($"{(string.IsNullOrWhiteSpace(title) ? what : title)} ({what}, Enter to cancel):");
            var line = Host.ReadLine()?.Trim();
            return string.IsNullOrEmpty(line) ? null : line;
        }
    }

    internal abstract class ConsoleDialogHandler : Widget.IHandler
    {
        public string? ID { get; set; }

        public Widget? Widget { get; set; }

        public IntPtr NativeHandle => IntPtr.Zero;

        public string? Title { get; set; }

        public void Initialize()
        {
        }

        public void HandleEvent(string id, bool defaultEvent = false)
        {
        }

        public void UnhandleEvent(string id)
        {
        }
    }

    internal sealed class SelectFolderDialogHandler : ConsoleDialogHandler, SelectFolderDialog.IHandler
    {
        public string? Directory { get; set; }

        public DialogResult ShowDialog(Window parent)
        {
            var path = ConsolePlatform.Ask(Title, "folder path");
            if (path == null)
            {
                return DialogResult.Cancel;
            }

            Directory = path;
            return DialogResult.Ok;
        }
    }

    internal sealed class OpenFileDialogHandler : ConsoleDialogHandler, OpenFileDialog.IHandler
    {
        public string? FileName { get; set; }

        public IEnumerable<string> Filenames => FileName == null ? Array.Empty<string>() : new[] { FileName };

        public bool MultiSelect { get; set; }

        public bool CheckFileExists { get; set; }

        public int CurrentFilterIndex { get; set; }

        public Uri? Directory { get; set; }

        // A typed path is taken whatever its type, so the filters are not kept.
        public void InsertFilter(int index, FileFilter filter)
        {
        }

        public void RemoveFilter(int index)
        {
        }

        public void ClearFilters()
        {
        }

        public DialogResult ShowDialog(Window parent)
        {
            while (true)
            {
                var path = ConsolePlatform.Ask(Title, "file path");
                if (path == null)
                {
                    return DialogResult.Cancel;
                }

                if (CheckFileExists && !File.Exists(path))
                {
                    RhinoApp.WriteLine($"File not found: {path}");
                    continue;
                }

                FileName = path;
                return DialogResult.Ok;
            }
        }
    }
}
