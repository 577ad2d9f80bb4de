/*
 * Owns a Redis connection and offers two ways to deliver messages: Publish sends a JSON envelope
 * over Redis pub/sub, while PushRegister stores the latest envelope under a string key that
 * subscribers receive through keyspace notifications and on connect. Subscribe lazily creates one
 * RedisBrokerChannel per message type or per channel name and attaches a new subscriber to it.
 * When the application starts stopping, the type-keyed channels are removed and unsubscribed, and
 * later Subscribe calls return null.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using StackExchange.Redis;
using QuaraNo.Common.Exceptions;
using QuaraNo.Common.Threading;

namespace QuaraNo.Common.MessageBroker.Redis;

public class RedisMessageBroker : MessageBrokerBase, IMessageBroker, IDisposable {


	public readonly RedisMessageBrokerSettings Settings;
	public readonly IHostApplicationLifetime ApplicationLifetime;

	protected ConcurrentDictionary<Type, IBrokerChannel> Channels = new ();
	protected ConcurrentDictionary<string, IBrokerChannel> ChannelsByName = new ();
	private readonly IConnectionMultiplexer _redis;
	private readonly IDatabase _db;
	
	/// <summary>
	/// Resolves the generic PushToChannel for a runtime type, so Publish&lt;T&gt; can dispatch by
	/// reflection.
	/// </summary>
	protected GenericMethodHandler<RedisMessageBroker> CreateEnvelopMethodInfoCache = new ("PushToChannel");


	public RedisMessageBroker () { }

	public RedisMessageBroker (RedisMessageBrokerSettings settings, IHostApplicationLifetime applicationLifetime) {
		ApplicationLifetime = applicationLifetime;
		Cancellation = ApplicationLifetime.ApplicationStopping;
		Settings = settings;
		// The ClientID is stored as Origin, and construction throws without one.
		Origin = settings.ClientID ?? throw new Exception ("ClientID not set for origin");

		var hostPort = $"{settings.Hostname}:{settings.Port}";

		var configuration = new ConfigurationOptions {
			EndPoints = { hostPort },
			AbortOnConnectFail = settings.AbortOnConnectFail.GetValueOrDefault(),
			ConnectTimeout = settings.ConnectTimeout.GetValueOrDefault(5_000),
			Ssl = settings.SSL.GetValueOrDefault()
		};


		_redis = ConnectionMultiplexer.Connect (configuration);  //connect to Redis


		_db = _redis.GetDatabase();
		
		Cancellation.Register (() => {
			// Copies the values before clearing the map, so each channel removed from it is still
			// unsubscribed.
			var chanList = Channels.Select (c => c.Value).ToList();
			Channels.Clear();
			foreach (var channel in chanList) {
				channel.UnsubscribeAll();
			}
		});
	}

	public virtual CancellationToken Cancellation { get; protected set; }



	public virtual IDatabase Database {
		get {
			return _db;
		}
	}
	public virtual List<string> ExistingChannels (string? pattern) {
		// Scans only the first endpoint's server in the default database, 250 keys per page; a
		// null pattern matches every key, and glob characters in a name act as wildcards.
		return _redis.GetServer(_redis.GetEndPoints().First())
			.Keys(-1, pattern ?? "*", 250)
			.Select (x => x.ToString()).ToList();
	}

	public virtual bool HasChannel<T> () where T : class, new() {
		return HasChannel<T> (GetMessageType (typeof (T)));
	}

	public virtual bool HasChannel<T> (string channelName) where T : class, new() {
		var channelTypeNaming = String.IsNullOrEmpty (channelName) ? GetMessageType (typeof (T)) : channelName;
		var channel = new RedisChannel(channelTypeNaming, RedisChannel.PatternMode.Auto);
		// Counts clients subscribed to that exact channel on the first endpoint's server; per
		// PUBSUB NUMSUB, pattern subscribers are not counted.
		var count = _redis.GetServer(_redis.GetEndPoints().First())
			.SubscriptionSubscriberCount (channel);
		return count > 0;
	}
	protected virtual IBrokerChannel GetOrCreateChannel<T> ()  where T: class, new() {

		// One channel object per message type, so all Subscribe<T>() callers share a single pair
		// of Redis subscriptions.
		return Channels.GetOrAdd(typeof(T), (channelType) => {
			return new RedisBrokerChannel<T>() {
				Broker = this,
				ChannelName = GetMessageType<T>(),
				ChannelType = typeof (T)
			};
		});

	}
	protected virtual IBrokerChannel GetOrCreateChannel<T> (string channelName) where T : class, new() {
		if (String.IsNullOrEmpty (channelName)) {
			throw new NullReferenceException();

		}

		// The same sharing, keyed by name; the first caller's T sets the channel's type.
		return ChannelsByName.GetOrAdd(channelName, (cn) => {
			return new RedisBrokerChannel<T>() {
				Broker = this,
				ChannelName = channelName,
				ChannelType = typeof (T)
			};
		});
	}


	public virtual string? PushRegister<T> (T? message)  where T : class, new() {
		return PushRegister (null, message, null);
	}
	public virtual string? PushRegister<T> (T? message, int? ttl)  where T : class, new() {
		return PushRegister (null, message, ttl);
	}

	public virtual string? PushRegister<T> (string? channelName, T? message) where T : class, new() {
		return PushRegister (channelName, message, null);
	}
	public virtual string? PushRegister<T> (string? channelName, T? message, int? ttl)  where T : class, new() {
		if (message == null) {
			// A null message clears the register: every key matching the channel name as a pattern
			// is deleted.
			DeleteRegister (String.IsNullOrEmpty (channelName) ? GetMessageType<T>() : channelName);
			return null;
		}
		var msgEnv = String.IsNullOrEmpty(channelName) 
			? CreateEnvelop (message, ttl) 
			: CreateEnvelop (channelName, message, ttl);
		var sendMessage = JsonConvert.SerializeObject (msgEnv);
		if (!string.IsNullOrEmpty (sendMessage)) {
			// Stored with no Redis expiry, since ttl only travels inside the envelope; subscribers
			// learn of the write through the SET keyspace event handled by RedisBrokerChannel.
			_db.StringSet (msgEnv.Channel, sendMessage);
		}
		return msgEnv.MsgId;
	}

	public virtual void DeleteRegister (string? channelName) {
		var existing = ExistingChannels(channelName);
		foreach (var channel in existing) {
			_db.KeyDelete (channel);
		}
	}

	public virtual string? Publish<T> (T? message)   where T : class, new() {
		return Publish (null, message, null);
	}
	public virtual string? Publish<T> (T? message, int? ttl)  where T : class, new() {
		return Publish (null, message, ttl);
	}

	public virtual string? Publish<T> (string? channelName, T? message) where T : class, new() {
		return Publish (channelName, message, null);
	}
	public virtual string? Publish<T> (string? topic, T? message, int? ttl)  where T : class, new() {
		// When T is object, the message's runtime type becomes PushToChannel's type argument, so
		// the envelope is built for its real type.
		var type = typeof(T) == typeof(object) ? message!.GetType() : typeof(T);
		var methodInfo = CreateEnvelopMethodInfoCache.GetGenericMethod(type);
		return methodInfo!.Invoke(this, [topic, message, ttl]) as string;
	}
	public string? Publish (string? channelName, object? message) {
		if (String.IsNullOrEmpty (channelName)) {
			throw new ArgumentNullException (nameof (channelName));
		}
		return PushToChannel<object> (channelName, message, null);
	}


	protected virtual string? PushToChannel<T> (string? topic, T? message, int? ttl)  where T : class, new() {
		if (message == null) {
			return null;
		}
		var typeCode = Type.GetTypeCode (message.GetType());
		// Strings, numbers, dates and enums have non-Object type codes and are rejected.
		if (typeCode != TypeCode.Object) {
			throw new Exception ("Message is not an object");
		}
		var msgEnv = String.IsNullOrEmpty(topic) 
			? CreateEnvelop (message, ttl) 
			: CreateEnvelop (topic, message, ttl);

		var sendMessage = JsonConvert.SerializeObject (msgEnv);
		var channel = new RedisChannel(msgEnv.Channel, RedisChannel.PatternMode.Auto);
		// Pub/sub only: the envelope is not stored, so subscribers that connect later never see
		// it.
		_db.Publish (channel, sendMessage);

		return msgEnv.MsgId;
	}

	public virtual BrokerChannelSubscriber<T>? Subscribe <T> () where T : class, new() {

		if (Cancellation.IsCancellationRequested) {
			return null;
		}

		var channel = GetOrCreateChannel<T> ();
		var subscriber = new RedisBrokerChannelSubscriber<T>(channel);

		// Connect starts the Redis subscriptions on first use and replays any registered values
		// into this subscriber.
		channel.Connect (subscriber);
		return subscriber;
	}
	public virtual BrokerChannelSubscriber<T>? Subscribe <T> (string? channelName) where T : class, new() {

		if (Cancellation.IsCancellationRequested) {
			return null;
		}

		// A null or empty name throws from GetOrCreateChannel.
		var channel = GetOrCreateChannel<T> (channelName!);
		var subscriber = new RedisBrokerChannelSubscriber<T>(channel);

		channel.Connect (subscriber);
		return subscriber;
	}

	public virtual BrokerChannelSubscriber<object>? SubscribeAll () {
		if (Cancellation.IsCancellationRequested) {
			return null;
		}
		throw new NotImplementedException();
	}
	public virtual long PublishMessage (string key, string value) {
		var channel = new RedisChannel(key, RedisChannel.PatternMode.Auto);
		// Sends the raw value with no envelope; the result is the number of clients that received
		// it.
		return _db.Publish(channel, value);
	}

	public virtual void Dispose () {
		// Closes the connection that every channel created by this broker reads and subscribes
		// through.
		lock (this) {
			_redis?.Dispose();
		}

	}

}
