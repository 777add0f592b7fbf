/*
 * Stores the raw prompt text in the active Rhino document's string table, so the prompts are saved
 * with that file. When no document is open, reading fails softly with an error message but writing
 * throws. A document that has no stored prompts reads as an empty string.
 */
using RhinoBanana.Adapters.Web.Api;

namespace RhinoBanana.Adapters.RhinoHost.PromptStorage;

/// <summary>
/// Manages loading/saving of prompts to/from 3dm document
/// </summary>
internal sealed class DocumentPromptStorageBackend : IPromptStorageBackend
{
    public string StorageKey => "document-prompts";

    public bool TryReadRawPrompts(out string raw, out string error)
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            raw = string.Empty;
            error = "No active Rhino document.";
            return false;
        }

        raw = doc.Strings.GetValue(RhinoBanana.Adapters.RhinoHost.RhinoHostConstants.DocKeys.Prompts) ?? string.Empty;
        error = string.Empty;
        return true;
    }

    public void WriteRawPrompts(string raw)
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            throw new InvalidOperationException("No active Rhino document.");
        }

        doc.Strings.SetString(RhinoBanana.Adapters.RhinoHost.RhinoHostConstants.DocKeys.Prompts, raw);
    }
}
