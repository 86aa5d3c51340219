// Stands in for System.WindowsRuntimeSystemExtensions (System.Runtime.WindowsRuntime, the desktop interop with WinRT),
// which does not exist off Windows: it hands out the task behind an operation of the OCR stand-in.
using Windows.Foundation;

namespace System;

public static class WindowsRuntimeSystemExtensions
{
    /// <summary>The task that ends when the operation does; cancelling the token cancels the operation.</summary>
    public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken)
    {
        if (source is not AsyncOperation<TResult> operation)
            throw new ArgumentException("Only the OCR stand-in's own operations can be awaited.", nameof(source));
        if (!cancellationToken.CanBeCanceled || operation.Task.IsCompleted) return operation.Task;
        var registration = cancellationToken.Register(operation.Cancel);
        operation.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        return operation.Task;
    }
}
