/*
 * Declares a lock on one value within a lock type: GetLock and Release take and give it back by
 * hand, LockedAction runs an action only while it holds the lock, and WaitForLock keeps trying for
 * the retry time first.
 */
namespace QuaraNo.Common.Threading;

/// <summary>
/// Lock on a value of TK within the lock type T.
/// </summary>
public interface ILock<T, TK> where TK : struct {
	bool GetLock (TK lockValue);
	bool GetLock (TK lockValue, TimeSpan timeout);
	void Release (TK lockValue);

	/// <summary>
	/// The action gets a token that the tests expect to be cancelled once the expiration passes.
	/// </summary>
	bool LockedAction (TK lockValue, Action<CancellationToken> action);
	bool LockedAction (TK lockValue, TimeSpan expiration, Action<CancellationToken> action);
	bool LockedAction (TK lockValue, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError);
	bool LockedAction (TK lockValue, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError, CancellationToken cancellationToken);
	Task<bool> LockedActionAsync (TK lockValue, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError, CancellationToken cancellationToken);

	bool WaitForLock (TK lockValue, TimeSpan retry, TimeSpan expiration, Action<CancellationToken> action);
	bool WaitForLock (TK lockValue, TimeSpan retry, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError);
	Task<bool> WaitForLockAsync (TK lockValue, TimeSpan retry, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError, CancellationToken cancellationToken);
}
