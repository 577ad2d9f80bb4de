/*
 * Distributed locking keyed by message type T and a lock value, built on RedLock over a
 * StackExchange.Redis connection. Every LockedAction overload funnels into LockedActionAsync,
 * which tries once to acquire the lock, runs the action under an expiration through TaskRunner,
 * and releases the lock when the handle is disposed. WaitForLockAsync repeats that single attempt
 * with short random pauses until it succeeds, the retry budget runs out or the application begins
 * stopping.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RedLockNet;
using RedLockNet.SERedis;
using RedLockNet.SERedis.Configuration;
using StackExchange.Redis;
using QuaraNo.Common.Exceptions;
using QuaraNo.Common.Extensions;
using QuaraNo.Common.Threading;

namespace QuaraNo.Common.MessageBroker.Redis;

public class RedisLock<T, TK> : ILock<T, TK>, ILockByType<TK>, IDisposable where TK : struct {
	protected readonly RedisMessageBrokerSettings _settings;
	protected readonly IDatabase _db;
	protected readonly IHostApplicationLifetime _applicationLifetime;
	protected readonly RedLockFactory _redlockFactory;
	/// <summary>
	/// Set only by the settings constructor, which owns this connection; the database constructor
	/// leaves it null, so Dispose does not close a caller's multiplexer.
	/// </summary>
	protected readonly ConnectionMultiplexer? _connection;
	public virtual TimeSpan DefaultExpireTimeout { get; set; } = TimeSpan.FromMilliseconds(10_000);
	private readonly ConcurrentDictionary<Type, string> _messageTypeKeys = new ();
	protected readonly TimeSpan _minimumExpiration = new TimeSpan (0, 0, 0, 0, 100);

	public RedisLock(IHostApplicationLifetime applicationLifetime, RedisMessageBrokerSettings settings) {
		var hostPort = $"{settings.Hostname}:{settings.Port}";

		_applicationLifetime = applicationLifetime;
		_settings = settings;
		var configuration = new ConfigurationOptions {
			EndPoints = { hostPort },
			AbortOnConnectFail = settings.AbortOnConnectFail.GetValueOrDefault(),
			ConnectTimeout = settings.ConnectTimeout.GetValueOrDefault(5_000),
			Ssl = settings.SSL.GetValueOrDefault()
		};
		_connection = ConnectionMultiplexer.Connect (configuration);  //connect to Redis
		_redlockFactory = RedLockFactory.Create (new List<RedLockMultiplexer> {
			_connection
		});

	}
	public RedisLock(IDatabase db, RedisMessageBrokerSettings settings, IHostApplicationLifetime applicationLifetime) {
		_settings = settings;
		_db = db;
		_applicationLifetime = applicationLifetime;
		_redlockFactory = RedLockFactory.Create (new List<RedLockMultiplexer> { new (db.Multiplexer) });
	}
	public virtual ILogger? Logger { get; set; }

	
	public virtual CancellationToken CancellationToken { get { return _applicationLifetime.ApplicationStopping; } }

	public virtual string GetMessageType (Type lockType, TK lockValue) {
		if (lockType == null) {
			throw new NullReferenceException();
		}
		// Cached per type; for a type whose normalized full name is App.Order, the key is
		// "App_Order_lock_" followed by the lock value passed through LettersDigitsOnly.
		var messageNameType = _messageTypeKeys.GetOrAdd(lockType, (t) => {
			var normalLockType = lockType.NormalizeFieldType();
			return normalLockType.FullName!.Replace(".", "_");
		});
		return messageNameType + "_lock_" + lockValue.ToString()!.LettersDigitsOnly('_');

	}
	
	protected virtual string ClientID () {
		return _settings.ClientID ?? Environment.MachineName;
	}


	public virtual bool GetLock (TK lockValue) {
		throw new NotImplementedException();
	}
	public virtual bool GetLock (TK lockValue, TimeSpan timeout) {
		throw new NotImplementedException();
	}
	
	public virtual void Release (TK lockValue) {
		throw new NotImplementedException();
	}

	public virtual bool LockedAction (TK lockValue, Action<CancellationToken> action) {
		return LockedAction (lockValue, 
			_minimumExpiration, 
			action, 
			null);
	}


	public virtual bool LockedAction (TK lockValue, TimeSpan expiration, Action<CancellationToken> action) {
		return LockedAction (lockValue, expiration, action, null);
	}
	public virtual bool LockedAction(TK lockValue, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError) {
		return LockedAction(lockValue, expiration, action, onError, CancellationToken);
	}
	public virtual bool LockedAction(TK lockValue, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError, CancellationToken cancellationToken) {
		return LockedActionAsync(lockValue, expiration, action, onError, cancellationToken).GetAwaiter().GetResult();
	}


	protected virtual bool ValidateNotTimeout(TimeSpan retry, DateTime start) {
		return retry == Timeout.InfiniteTimeSpan || DateTime.Now - start < retry;
	}

	protected virtual bool WaitOne(ManualResetEvent resetEvent, TimeSpan expiration) {
		return resetEvent.WaitOne(expiration);
	}

	public virtual bool WaitForLock (TK lockValue, TimeSpan retry, TimeSpan expiration, Action<CancellationToken> action) {
		return WaitForLock (lockValue, retry, expiration, action, null);
	}
	public virtual bool WaitForLock (TK lockValue, TimeSpan retry, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError) {
		// Blocks the caller and passes no cancellation token, so apart from success or an
		// exhausted budget only application stopping ends the loop.
		return WaitForLockAsync (lockValue, retry, expiration, action, onError, default).GetAwaiter().GetResult();

	}		
	public virtual async Task<bool> WaitForLockAsync (TK lockValue, TimeSpan retry, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError, CancellationToken cancellationToken) {
		var applicationCancellation = CancellationToken;
		while (!applicationCancellation.IsCancellationRequested) {
			// The budget shrinks every failed round: with 50 ms of retry, a 2 ms attempt and a 3
			// ms pause leave 45 ms for the next round.
			if (retry.TotalMilliseconds <= 0) {
				break;
			}
			var attemptStart = DateTime.Now;
			var result = await LockedActionAsync(lockValue, expiration, action, onError, cancellationToken);
			if (result) {
				return true;
			}
			// Random pause of 0.1 to 5 ms between attempts spreads out competing clients; the
			// attempt's own time and the pause are deducted from the retry budget.
			var passed = TimeSpan.FromMilliseconds (RandomDouble (0.1f, 5)); 
			retry = retry.Subtract (passed + (DateTime.Now - attemptStart));
			if (applicationCancellation.IsCancellationRequested) {
				break;
			}
			// A cancelled token makes Task.Delay throw instead of returning false.
			await Task.Delay (passed, cancellationToken);
		}
		return false;
	}		
	public virtual async Task<bool> LockedActionAsync(TK lockValue, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError, CancellationToken cancellationToken) {
		// A missing action counts as success, so WaitForLock returns true at once.
		if (action == null) {
			Logger?.LogWarning ("LockAction called without an action");
			return true;
		}
		// The key comes from the class's T, so all locks for the same T and value contend for one
		// Redis key.
		var messageType = GetMessageType(typeof(T), lockValue);

		// Tries once without waiting; await using releases the Redis lock when the method exits,
		// including when the action throws.
		await using var redLock = await _redlockFactory.CreateLockAsync(messageType, expiration);
		if (redLock.IsAcquired) {


			try {

				await TaskRunner.RunWithExpirationAsync(
					cancellationToken,
					expiration, 
					action, 
					null,
					onError, 
					Logger
					);

			} catch (Exception exception) {
				Logger?.LogError(exception, exception.Message);
				// Logged here and rethrown, so the synchronous LockedAction wrappers pass it to
				// their caller too.
				throw;
			}

			return true;
		}
		return false;

	}

	protected virtual double RandomDouble(double min, double max) {
		if (min < 0 || max < 0) {
			throw new ArgumentException("Min and max are not allowed to be negative");
		}
		using var rnd = RandomNumberGenerator.Create();
		var bytes = new byte[8];
		// Eight non-zero random bytes are reinterpreted as a double; its absolute value modulo the
		// range, added to min, gives a number from min up to below max, and a NaN bit pattern
		// falls back to min.
		rnd.GetNonZeroBytes(bytes);
		var val = BitConverter.ToDouble(bytes);

		var result = Math.Abs(val);
		if (double.IsNaN(result)) {
			return min;
		}
		return min + (result % (max - min));
	}


	/// <summary>
	/// Releases only the factory and an owned connection; a multiplexer passed in through the
	/// database constructor stays open.
	/// </summary>
	public void Dispose () {
		_redlockFactory?.Dispose();
		_connection?.Dispose();
	}
}
