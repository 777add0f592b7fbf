/*
 * Wraps the prompt repository with a read, apply and write cycle. The whole sequence runs as one
 * delegate passed to PromptStorageWriteGuard.Execute with the repository's storage key. GetPrompts
 * reads directly, outside that guard. Each failing stage returns Success false with its error, and
 * the list is written only after PromptMutationApplier succeeds.
 */
using System.Collections.Generic;
using RhinoBanana.Domain.Contracts.Generated;

namespace RhinoBanana.Adapters.Web.Api
{
    internal sealed class PromptMutationService
    {
        private readonly PromptStorageRepository _repository;

        internal PromptMutationService(PromptStorageRepository repository)
        {
            _repository = repository;
        }

        internal PromptStorageReadResult GetPrompts()
        {
            return _repository.ReadPrompts();
        }

        internal PromptMutationServiceResult Mutate(PromptMutationRequest? request)
        {
            return PromptStorageWriteGuard.Execute(
                _repository.StorageKey,
                () => MutateCore(request));
        }

        private PromptMutationServiceResult MutateCore(PromptMutationRequest? request)
        {
            // Prompts are read inside the guarded delegate, so the mutation applies to what
            // storage holds at that moment.
            var read = _repository.ReadPrompts();
            if (!read.Success)
            {
                // A failed read returns an empty list together with the repository's error.
                return new PromptMutationServiceResult
                {
                    Success = false,
                    Error = read.Error,
                    Prompts = new List<SavedPromptPayload>()
                };
            }

            var mutate = PromptMutationApplier.Apply(read.Prompts, request);
            // A rejected mutation writes nothing. It returns the normalized stored list and uses
            // "Save failed." when the applier gave no error text.
            if (!mutate.Success)
            {
                return new PromptMutationServiceResult
                {
                    Success = false,
                    Error = mutate.Error ?? "Save failed.",
                    Prompts = mutate.Prompts
                };
            }

            // A failed write still returns the mutated list, even though that list was not
            // persisted.
            var write = _repository.WritePrompts(mutate.Prompts);
            if (!write.Success)
            {
                return new PromptMutationServiceResult
                {
                    Success = false,
                    Error = write.Error,
                    Prompts = mutate.Prompts
                };
            }

            // On success Error is set to an empty string rather than left null.
            return new PromptMutationServiceResult
            {
                Success = true,
                Prompts = mutate.Prompts,
                Prompt = mutate.Prompt,
                Error = string.Empty
            };
        }
    }

    internal sealed class PromptMutationServiceResult
    {
        internal bool Success { get; set; }

        internal string Error { get; set; } = string.Empty;

        internal List<SavedPromptPayload> Prompts { get; set; } = new();

        internal SavedPromptPayload? Prompt { get; set; }
    }
}
