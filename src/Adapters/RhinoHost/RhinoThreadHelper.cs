using System;
using System.Threading.Tasks;
using Rhino;

namespace RhinoBanana.Adapters.RhinoHost;

/// <summary>
/// Helper for executing code on Rhino's UI thread with async/await support
/// </summary>
internal static class RhinoThreadHelper
{
    /// <summary>
    /// Invokes a function on Rhino's UI thread and returns a task that completes when the function returns
    /// </summary>
    /// <typeparam name="T">Return type of the function</typeparam>
    /// <param name="function">Function to execute on Rhino's UI thread</param>
    /// <returns>Task that completes when the function returns</returns>
    public static Task<T> InvokeOnRhinoThreadAsync<T>(Func<T> function)
    {
        // Argument validation happens before anything is queued, so it throws on the caller's
        // thread instead of faulting the task.
        if (function == null)
        {
            throw new ArgumentNullException(nameof(function));
        }

        // The completion source bridges the callback-based UI dispatch into an awaitable task;
        // exceptions thrown inside the function surface through the task.
        var tcs = new TaskCompletionSource<T>();

        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                var result = function();
                tcs.SetResult(result);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }

    /// <summary>
    /// Invokes an action on Rhino's UI thread and returns a task that completes when the action returns
    /// </summary>
    /// <param name="action">Action to execute on Rhino's UI thread</param>
    /// <returns>Task that completes when the action returns</returns>
    public static Task InvokeOnRhinoThreadAsync(Action action)
    {
        if (action == null)
        {
            throw new ArgumentNullException(nameof(action));
        }

        // The bool result is only a placeholder so a non-generic Task can be returned.
        var tcs = new TaskCompletionSource<bool>();

        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                action();
                tcs.SetResult(true);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }
}
