namespace Allelin;

/// <summary>
/// Bounds a blocking read on a deadline. A stalled print-spooler client would otherwise freeze the
/// caller at exactly the moments the printer pane is opened.
///
/// On timeout the fallback is returned immediately and the probe keeps running in the background; while
/// it is still pending, further reads for the same printer return the fallback rather than starting
/// another probe against the stuck one.
/// </summary>
static class PrinterProbe
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(3);
    // Single-flight per printer: the 3s Wait caps our blocking, not the work - a stalled probe keeps its
    // task alive well past the timeout. Without this, every repaint would launch another task.
    private static readonly Dictionary<string, Task> Running = [];

    public static T Run<T>(string printer, Func<T> probe, T fallback)
    {
        Task<T> task;
        lock (Running)
        {
            if (Running.TryGetValue(printer, out var pending) && !pending.IsCompleted)
                return fallback;

            task = Task.Run(probe);
            Running[printer] = task;
        }

        // Observed: a probe that throws on the pool thread faults the task, and its exception must not
        // go unobserved.
        _ = task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        try
        {
            // Wait observes the task's exception itself and rethrows it as AggregateException.
            return task.Wait(Limit) ? task.Result : fallback;
        }
        catch (AggregateException)
        {
            return fallback;
        }
    }
}
