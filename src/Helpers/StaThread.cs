using System.Windows.Threading;

namespace BRIREREL.Helpers;

/// <summary>
/// Runs a delegate on its own background STA thread, as WPF rendering needs.
/// </summary>
public static class StaThread
{
    /// <summary>
    /// Runs work on a new STA thread and completes the returned task with its result or exception.
    /// </summary>
    public static Task<T> Run<T>(Func<T> work)
    {
        var completion = new TaskCompletionSource<T>();
        var thread = new Thread(() =>
        {
            try
            {
                completion.SetResult(work());
            }
            catch (Exception ex)
            {
                // The exception travels through the task instead of ending the process.
                completion.SetException(ex);
            }
        })
        { IsBackground = true };

        // The apartment state must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    public static Task Run(Action work) => Run(() => { work(); return true; });
}
