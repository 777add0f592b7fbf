/*
 * Exposes prompt storage through PromptStorageEndpointBase, passing it the mutation service
 * unchanged.
 */
namespace RhinoBanana.Adapters.Web.Api;

internal sealed class PluginPromptsEndpoint : PromptStorageEndpointBase
{
    internal PluginPromptsEndpoint(PromptMutationService mutationService)
        : base(mutationService)
    {
    }
}
