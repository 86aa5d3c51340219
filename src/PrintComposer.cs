using System.Text.Json.Nodes;

namespace Allelin;

// Waits for the print copy that the page renders in answer to a print call. A copy or
// failure that arrives when nobody is waiting is ignored, and the delivery timeout is
// only the backstop for a renderer that never answers.
internal sealed class PrintComposer
{
	public const string PrintFailure = "The print copy could not be written.";

	private readonly SemaphoreSlim _one = new(1, 1);
	private readonly Func<JsonObject, Task<PageCallResult>> _call;
	private readonly TimeSpan _delivery;

	private TaskCompletionSource<PrintComposed> _waiting;

	public PrintComposer(Func<JsonObject, Task<PageCallResult>> call, TimeSpan? delivery = null)
	{
		_call = call;
		_delivery = delivery ?? TimeSpan.FromSeconds(20);
	}

	public bool Waiting => _waiting?.Task is { IsCompleted: false };

	public async Task<PrintComposed> ComposeAsync(JsonObject options)
	{
		await _one.WaitAsync();
		try
		{
			var waiting = _waiting = new TaskCompletionSource<PrintComposed>(TaskCreationOptions.RunContinuationsAsynchronously);
			PageCallResult result;
			try
			{
				result = await _call(options);
			}
			catch (Exception exception)
			{
				result = PageCallResult.Failed(exception.Message);
			}

			if (!result.Ok)
			{
				// A copy or a failure may already have arrived. A failure that beat us
				// here is reported as it is; a copy is deleted, or it stays in temp
				// for good.
				if (waiting.Task.IsCompleted && waiting.Task.Result is { Ok: false } rejected)
				{
					return rejected;
				}
				if (waiting.Task.IsCompleted && waiting.Task.Result is { Ok: true, Path: { } late })
				{
					TryDelete(late);
				}
				return new(null, result.Error.Length > 0 ? result.Error : PrintFailure);
			}

			if (await Task.WhenAny(waiting.Task, Task.Delay(_delivery)) != waiting.Task)
			{
				return new(null, PrintFailure);
			}
			return await waiting.Task;
		}
		finally
		{
			_waiting = null;
			_one.Release();
		}
	}

	// A copy that was never asked for is ignored.
	public bool OnCopy(string path)
	{
		if (_waiting is not { Task.IsCompleted: false } request)
		{
			return false;
		}
		request.TrySetResult(new(MoveAside(path), null));
		return true;
	}

	// Moves the copy out to a deliberately generic name; if the move fails, the
	// original path is kept.
	public static string MoveAside(string path)
	{
		try
		{
			var target = Path.Combine(Path.GetTempPath(), "Allelin PDF print " + Guid.NewGuid().ToString("N") + ".pdf");
			File.Move(path, target);
			return target;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			return path;
		}
	}

	public bool OnFailed(string reason)
	{
		if (_waiting is not { Task.IsCompleted: false } request)
		{
			return false;
		}
		request.TrySetResult(new(null, reason.Length > 0 ? reason : PrintFailure));
		return true;
	}

	public static void TryDelete(string path)
	{
		if (path is null)
		{
			return;
		}
		try
		{
			File.Delete(path);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			// best-effort temp cleanup
		}
	}
}
