/*
 * Names the stages of a material library install, from app root creation to promoting the incoming
 * copy.
 */
namespace RhinoBanana.Adapters.Web.Api.MaterialLibrary;

internal enum MaterialLibraryInstallPhase
{
    AppRootCreation,
    IncomingDirectoryCreation,
    ArchiveExtraction,
    ManifestRead,
    ExistingLibraryBackup,
    IncomingPromotion
}
