/*
 * Abstracts the folder dialog, so output-directory browsing works with any picker.
 */
using Eto.Forms;

namespace RhinoBanana.Adapters.RhinoHost;

internal interface IOutputFolderPicker
{
    OutputFolderPickerResult Pick(string title, string? currentDirectory);
}
