/*
 * Runs actions one at a time for each storage key while different keys proceed in parallel. Keys
 * are trimmed and compared ordinally, and a blank key shares one default lock. Each key's lock
 * object lives for the whole process.
 */
using System;
using System.Collections.Concurrent;

namespace RhinoBanana.Adapters.Web.Api;

internal static class PromptStorageWriteGuard
{
    private static readonly ConcurrentDictionary<string, object> Locks = new ConcurrentDictionary<string, object>(StringComparer.Ordinal);

    internal static T Execute<T>(string storageKey, Func<T> action)
    {
        if (action == null)
        {
            throw new ArgumentNullException("action");
        }

        string normalizedKey = string.IsNullOrWhiteSpace(storageKey) ? "prompt-storage-default" : storageKey.Trim();
        object gate = Locks.GetOrAdd(normalizedKey, _ => new object());
        lock (gate)
        {
            // The action's result is returned as is. An exception propagates to the caller, and
            // the lock is still released.
            return action();
        }
    }
}
