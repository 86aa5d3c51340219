// Stands in for Windows.Foundation (WinRT), which does not exist off Windows: an operation is a .NET task,
// and a rectangle is four doubles.
namespace Windows.Foundation;

/// <summary>Work the OCR stand-in has started; AsTask waits for it.</summary>
public interface IAsyncOperation<TResult>
{
}

/// <summary>The one kind of operation there is: a task that runs from the start, and can be cancelled.</summary>
internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
{
    readonly CancellationTokenSource _cancel = new();

    /// <summary>Starts <paramref name="work"/> on the thread pool, as WinRT starts its operations at once.</summary>
    public AsyncOperation(Func<CancellationToken, TResult> work) =>
        Task = System.Threading.Tasks.Task.Run(() => work(_cancel.Token), _cancel.Token);

    public Task<TResult> Task { get; }

    /// <summary>Asks the work to stop; its task ends cancelled.</summary>
    public void Cancel() => _cancel.Cancel();
}

/// <summary>A rectangle, in pixels for the OCR stand-in.</summary>
public readonly struct Rect(double x, double y, double width, double height)
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Width { get; } = width;
    public double Height { get; } = height;
}
