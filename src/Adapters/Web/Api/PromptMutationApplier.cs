/*
 * Applies an add, update or delete action to a prompt list in memory. Every exit returns a result
 * carrying the list run through PromptPayloadNormalizer, failures included. The action is trimmed
 * and matched case-insensitively, and ids are compared case-insensitively. Each successful branch
 * ends with SortAndLimit, so final order and size come from the normalizer, not from insertion
 * position.
 */
using System;
using System.Collections.Generic;
using RhinoBanana.Domain.Contracts.Generated;

namespace RhinoBanana.Adapters.Web.Api
{
    internal static class PromptMutationApplier
    {
        internal static PromptMutationResult Apply(List<SavedPromptPayload> current, PromptMutationRequest request)
        {
            // The normalized current list is set up front, so each error return still carries a
            // usable prompt list.
            var result = new PromptMutationResult
            {
                Success = false,
                Prompts = PromptPayloadNormalizer.NormalizePrompts(current)
            };

            if (request == null)
            {
                result.Error = "Missing request payload.";
                return result;
            }

            var action = (request.Action ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(action))
            {
                result.Error = "Missing action.";
                return result;
            }

            // Delete uses request.Id first and falls back to Prompt.Id. Any unrecognised action
            // gives "Unsupported action."
            return action switch
            {
                "add" => AddPrompt(result, request.Prompt),
                "update" => UpdatePrompt(result, request.Prompt),
                "delete" => DeletePrompt(result, request.Id ?? request.Prompt?.Id),
                _ => UnsupportedAction(result)
            };
        }

        private static PromptMutationResult AddPrompt(PromptMutationResult result, SavedPromptPayload? prompt)
        {
            var normalized = PromptPayloadNormalizer.NormalizePrompt(prompt);
            if (normalized == null)
            {
                result.Error = "Invalid prompt payload.";
                return result;
            }

            // Add behaves as an upsert. If "ABC" exists and "abc" is added, the old entry is
            // removed and "abc" is inserted at the front, leaving a single entry.
            result.Prompts.RemoveAll(p => string.Equals(p.Id, normalized.Id, StringComparison.OrdinalIgnoreCase));
            result.Prompts.Insert(0, normalized);
            result.Prompts = PromptPayloadNormalizer.SortAndLimit(result.Prompts);
            result.Success = true;
            result.Prompt = normalized;
            return result;
        }

        private static PromptMutationResult UpdatePrompt(PromptMutationResult result, SavedPromptPayload? prompt)
        {
            var normalized = PromptPayloadNormalizer.NormalizePrompt(prompt);
            if (normalized == null)
            {
                result.Error = "Invalid prompt payload.";
                return result;
            }

            // Update replaces only the first entry with a matching id. With no match it inserts
            // the prompt at the front, just as add does.
            var replaced = false;
            for (var i = 0; i < result.Prompts.Count; i++)
            {
                if (string.Equals(result.Prompts[i].Id, normalized.Id, StringComparison.OrdinalIgnoreCase))
                {
                    result.Prompts[i] = normalized;
                    replaced = true;
                    break;
                }
            }

            if (!replaced)
            {
                result.Prompts.Insert(0, normalized);
            }

            result.Prompts = PromptPayloadNormalizer.SortAndLimit(result.Prompts);
            result.Success = true;
            result.Prompt = normalized;
            return result;
        }

        /// <summary>
        /// Deleting an id that is not present still succeeds; the list changes only through
        /// SortAndLimit, and Prompt stays null.
        /// </summary>
        private static PromptMutationResult DeletePrompt(PromptMutationResult result, string? id)
        {
            var trimmed = (id ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                result.Error = "Prompt id is required.";
                return result;
            }

            result.Prompts.RemoveAll(p => string.Equals(p.Id, trimmed, StringComparison.OrdinalIgnoreCase));
            result.Prompts = PromptPayloadNormalizer.SortAndLimit(result.Prompts);
            result.Success = true;
            return result;
        }

        private static PromptMutationResult UnsupportedAction(PromptMutationResult result)
        {
            result.Error = "Unsupported action.";
            return result;
        }
    }

    /// <summary>
    /// Prompt is set only by a successful add or update, and Error only on failure.
    /// </summary>
    internal sealed class PromptMutationResult
    {
        internal List<SavedPromptPayload> Prompts { get; set; } = new();

        internal SavedPromptPayload? Prompt { get; set; }

        internal bool Success { get; set; }

        internal string? Error { get; set; }
    }
}
