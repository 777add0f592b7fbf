namespace RhinoBanana.Adapters.Web.Api.SaveFiles
{
    /// <summary>
    /// Outcome of one save-files request: the saved paths, per-file warnings and, on failure, the
    /// error shown to the user.
    /// </summary>
    internal sealed record SaveFilesResponse(bool Success, string[] Files, string[] Warnings, string? Error);
}
