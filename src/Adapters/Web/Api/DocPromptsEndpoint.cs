namespace RhinoBanana.Adapters.Web.Api;

/// <summary>Prompt storage endpoint for document output files.</summary>
internal sealed class DocPromptsEndpoint : PromptStorageEndpointBase
{
  /// <summary>
  /// All behavior comes from the base class; this type only supplies the mutation service.
  /// </summary>
  internal DocPromptsEndpoint(PromptMutationService mutationService)
      : base(mutationService)
  {
  }
}
