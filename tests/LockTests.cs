/*
 * Tests the Redis lock against a live server with two instances on the same lock type and value,
 * so one can hold the lock while the other tries it. Hold runs a locked action on the second
 * instance and returns once that action has started, which fixes the timing of the checks after
 * it.
 */
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using QuaraNo.Common.Exceptions;
using Xunit;

namespace QuaraNo.Common.MessageBroker.Redis.Tests;

/// <summary>
/// Runs against the Redis on localhost:6379 that .ci/run starts.
/// </summary>
public class LockTests : IDisposable {
	protected readonly ApplicationLifetime _lifetime = new (NullLogger<ApplicationLifetime>.Instance);
	protected readonly RedisMessageBrokerSettings _settings = new () { ClientID = "tests" };
	protected readonly RedisLock<Note, Guid> _lock;
	protected readonly RedisLock<Note, Guid> _other;
	/// <summary>
	/// A fresh value per test keeps its lock key apart from the keys of other tests.
	/// </summary>
	protected readonly Guid _value = Guid.NewGuid();

	public LockTests () {
		_lock = new RedisLock<Note, Guid> (_lifetime, _settings);
		_other = new RedisLock<Note, Guid> (_lifetime, _settings);
	}
	public void Dispose () {
		_lock.Dispose();
		_other.Dispose();
	}

	/// <summary>
	/// Holds the lock of the value with the other instance for the given time, from when this returns.
	/// </summary>
	protected Task<bool> Hold (TimeSpan time) {
		using var held = new ManualResetEventSlim();
		// The expiration is twice the hold time, so Hold (3 s) sleeps 3 s under a 6 s expiration
		// and ends before any cancel.
		var holding = Task.Run (() => _other.LockedAction (_value, time + time, token => {
			held.Set();
			Thread.Sleep (time);
		}));
		held.Wait (TimeSpan.FromSeconds (5));
		return holding;
	}

	[Fact]
	public async Task LockedActionRunsOnlyWhereNobodyHoldsTheLock () {
		var runs = 0;
		// With the lock free, each overload runs the action once, giving 4 runs.
		Assert.True (_lock.LockedAction (_value, token => runs++));
		Assert.True (_lock.LockedAction (_value, TimeSpan.FromSeconds (1), token => runs++));
		Assert.True (_lock.LockedAction (_value, TimeSpan.FromSeconds (1), token => runs++, null));
		Assert.True (_lock.LockedAction (_value, TimeSpan.FromSeconds (1), token => runs++, null, CancellationToken.None));
		Assert.Equal (4, runs);

		var holding = Hold (TimeSpan.FromSeconds (3));
		// The other instance holds this value, so the result is false and nothing runs; another
		// value is free, so runs becomes 5.
		Assert.False (_lock.LockedAction (_value, TimeSpan.FromSeconds (1), token => runs++));
		Assert.True (_lock.LockedAction (Guid.NewGuid(), TimeSpan.FromSeconds (1), token => runs++));
		Assert.Equal (5, runs);
		Assert.True (_lock.LockedAction (_value, null!));
		Assert.True (await holding);
	}

	[Fact]
	public async Task ActionErrorsGoToOnErrorElseOut () {
		Exception? handed = null;
		// An error in the action goes to onError, and LockedAction still returns true.
		Assert.True (_lock.LockedAction (_value, TimeSpan.FromSeconds (1), token => throw new InvalidOperationException ("failed"), error => handed = error));
		Assert.IsType<InvalidOperationException> (handed);
		Assert.Throws<InvalidOperationException> (() => _lock.LockedAction (_value, TimeSpan.FromSeconds (1), token => throw new InvalidOperationException ("failed")));

		var cancelled = new TaskCompletionSource<bool>();
		// The 200 ms expiration passes during the 600 ms sleep: onError gets an
		// ExpirationException while the action keeps running and later sees its token cancelled.
		Assert.True (_lock.LockedAction (_value, TimeSpan.FromMilliseconds (200), token => {
			Thread.Sleep (600);
			cancelled.SetResult (token.IsCancellationRequested);
		}, error => handed = error));
		Assert.IsType<ExpirationException> (handed);
		Assert.True (await cancelled.Task.WaitAsync (TimeSpan.FromSeconds (5)));
		Assert.Throws<ExpirationException> (() => _lock.LockedAction (_value, TimeSpan.FromMilliseconds (100), token => Thread.Sleep (300)));
	}

	[Fact]
	public async Task WaitForLockRunsOnceTheHolderReleasesWithinTheRetry () {
		var runs = 0;
		var waited = System.Diagnostics.Stopwatch.StartNew();
		var holding = Hold (TimeSpan.FromMilliseconds (300));
		// The holder sleeps 300 ms within a 3 s retry, so the wait ends with a run after at least
		// 300 ms.
		Assert.True (_lock.WaitForLock (_value, TimeSpan.FromSeconds (3), TimeSpan.FromSeconds (1), token => runs++));
		Assert.True (waited.ElapsedMilliseconds >= 300);
		await holding;

		holding = Hold (TimeSpan.FromSeconds (3));
		// A 500 ms retry runs out while the lock is held for 3 s.
		Assert.False (_lock.WaitForLock (_value, TimeSpan.FromMilliseconds (500), TimeSpan.FromSeconds (1), token => runs++));
		await holding;

		_lifetime.StopApplication();
		// After the lifetime stops, WaitForLock returns false even though the lock is free.
		Assert.False (_lock.WaitForLock (_value, TimeSpan.FromSeconds (3), TimeSpan.FromSeconds (1), token => runs++));
		Assert.Equal (1, runs);
	}

	[Fact]
	public void LocksFromTheBrokerAndOverItsDatabaseShareTheKeys () {
		using var broker = new RedisMessageBroker (_settings, _lifetime);
		using var brokerLock = new RedisMessageBrokerLock<Note, Guid> (broker);
		using var databaseLock = new RedisLock<Note, Guid> (broker.Database, _settings, _lifetime);
		var runs = 0;

		Assert.True (brokerLock.LockedAction (_value, token => runs++));
		Assert.True (databaseLock.LockedAction (_value, token => runs++));
		Assert.True (brokerLock.LockedAction (_value, TimeSpan.FromSeconds (5), token => {
			// Inside the broker lock's action, the lock over the broker's database finds the key
			// taken, so this inner action does not run and runs ends at 3.
			Assert.False (databaseLock.LockedAction (_value, token => runs++));
			runs++;
		}));
		Assert.Equal (3, runs);
	}

	[Fact]
	public void LockKeysFollowTypeAndValue () {
		using var intLock = new RedisLock<Uri, int> (_lifetime, _settings);
		Assert.Equal ("System_Uri_lock_42", intLock.GetMessageType (typeof (Uri), 42));
		// Keys are the type's full name with '.' turned to '_', then '_lock_' and the value, its
		// '-' also turned to '_'; int? maps to System_Int32.
		Assert.Equal ("System_Int32_lock_" + _value.ToString().Replace ('-', '_'), _lock.GetMessageType (typeof (int?), _value));
	}
}
