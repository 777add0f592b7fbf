/*
 * Saves files from one kind of source, which CanHandle recognizes by its string.
 */
namespace RhinoBanana.Adapters.Web.Api.SaveFiles;

internal interface ISaveFilesSourceStrategy
{
    bool CanHandle(string? source);
    Task<string> SaveAsync(string? source, SaveFilesExecutionContext context);
}
