/*
 * Bridges Redis to in-process subscribers for one named channel. The first Connect subscribes both
 * to the pub/sub channel and to keyspace events for the same key, then replays values already
 * stored under matching keys. Pub/sub payloads and newly set key values both go through
 * PushMessageToSubscriber to the connected subscribers, while publishing goes through
 * RedisMessageBroker.
 */
using StackExchange.Redis;


namespace QuaraNo.Common.MessageBroker.Redis;


public class RedisBrokerChannel<T> : BrokerChannel<T> where T : class, new () {
	protected List<ChannelMessageQueue>? _channelSubscriber;

    public RedisBrokerChannel() { }
	public RedisBrokerChannel(IMessageBrokerRegisterPersistentStorage persistentStorage) { }
	public RedisBrokerChannel(string channelName, IMessageBrokerRegisterPersistentStorage persistentStorage) : base(channelName, persistentStorage) { }

    public virtual RedisMessageBroker Broker { get; set; } = null!;



	/// <summary>
	/// Double-checked lock, so concurrent first Connect calls create the Redis subscriptions only
	/// once per channel instance.
	/// </summary>
	protected virtual void Listen () {
		if (_channelSubscriber == null) {
			lock (this) {
				if (_channelSubscriber == null) {
					_channelSubscriber = Subscribe();
				}
			}
		}
	}
	public override void Connect (IBrokerChannelSubscriber subscriber) {
		Listen();
		base.Connect (subscriber);

		// ChannelName is used as a key pattern, so values stored earlier by PushRegister reach a
		// new subscriber even though no set event fires for them.
		var availableChannels = Broker.ExistingChannels (ChannelName);
		foreach (var existingChannel in availableChannels) {
			var value = Broker.Database.StringGet (existingChannel);
			if (value.HasValue) {
				subscriber.Push (value.ToString());

			}
		}
	}
	protected virtual List<ChannelMessageQueue> Subscribe() {
		return SubscribeAsync().GetAwaiter().GetResult();
	}
	protected virtual async Task<List<ChannelMessageQueue>> SubscribeAsync () {
		var db = Broker.Database;
		var channelMessage = new RedisChannel (ChannelName, RedisChannel.PatternMode.Auto);
		var sub = db.Multiplexer.GetSubscriber();
		var channel = sub.Subscribe (channelMessage);
		channel.OnMessage (message => {
			PushMessageToSubscriber ((string)message.Message!);
		});

		var pattern = $"__keyspace@0__:{ChannelName}";
		var channelEvent = new RedisChannel (pattern, RedisChannel.PatternMode.Auto);
		var eventChannel =await sub.SubscribeAsync (channelEvent);
		eventChannel.OnMessage (ev => {
			onMessage (db, ev);
		});

		return [
			channel, 
			eventChannel
		];
	}

	protected virtual void onMessage (IDatabase db, ChannelMessage ev) {
		// Only SET events carry a new value; deletes and expirations are ignored.
		if (!String.Equals ((string)ev.Message, "set", StringComparison.InvariantCultureIgnoreCase)) {
			return;
		}
		var key = ev.Channel.ToString();
		// Takes the text after the first colon: for "__keyspace@0__:orders" the colon is at index
		// 14, so the key read back is "orders"; with no colon, IndexOf gives -1 and the whole
		// string is used.
		var keyStart = Math.Max (0, key.IndexOf (":", StringComparison.Ordinal) + 1);
		PushMessageToSubscriber ((string)db.StringGet (key.Substring (keyStart))!);
	}
	
	protected virtual void PushMessageToSubscriber (string message) {
		// Iterates over a copy, so subscribers added or removed during a push do not disturb the
		// loop.
		var subscribers = Subscribers.ToList();
		foreach (var subscriber in subscribers) {
			subscriber.Push (message);
		}

	}


	public override void UnsubscribeAll() {
		foreach (var channel in _channelSubscriber ?? []) {
			channel?.Unsubscribe();
		}
		base.UnsubscribeAll();
	}


	public override void Push<T1> (MessageBrokerEnvelop<T1> msg) {
		throw new NotImplementedException ("Use redis message broker publish to publish the message to the queue");
	}
}
