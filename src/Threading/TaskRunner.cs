using Microsoft.Extensions.Logging;
using QuaraNo.Common.Exceptions;

namespace QuaraNo.Common.Threading;

public static class TaskRunner {
	/// <summary>
	/// Runs the action with a token cancelled by the caller's token or when the expiration passes,
	/// and waits for it at most the expiration. An exception, or the expiration passing first, is
	/// logged and handed to onError when one is given, else thrown.
	/// </summary>
	public static async Task RunWithExpirationAsync (CancellationToken cancellationToken, TimeSpan expiration, Action<CancellationToken> action, Action? onCompleted, Action<Exception>? onError, ILogger? logger) {
		using var expirationSource = CancellationTokenSource.CreateLinkedTokenSource (cancellationToken);
		// A thread of its own, so a busy thread pool does not eat the expiration before the action starts.
		var task = Task.Factory.StartNew (() => action (expirationSource.Token), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		try {
			await task.WaitAsync (expiration).ConfigureAwait (ConfigureAwaitOptions.SuppressThrowing);
			if (!task.IsCompleted) {
				expirationSource.Cancel();
				throw new ExpirationException ($"The action did not end within {expiration}");
			}
			await task;
		} catch (Exception exception) {
			logger?.LogError (exception, exception.Message);
			if (onError == null) {
				throw;
			}
			onError (exception);
			return;
		}
		onCompleted?.Invoke();
	}
}
