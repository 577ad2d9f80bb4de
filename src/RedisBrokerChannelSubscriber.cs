/*
 * Disconnects a subscriber: when a queue name is set, it unsubscribes that literal Redis channel
 * through the held subscriber, then detaches itself from its broker channel.
 */
using StackExchange.Redis;
using QuaraNo.Common.Exceptions;

namespace QuaraNo.Common.MessageBroker.Redis;

public class RedisBrokerChannelSubscriber<T> : BrokerChannelSubscriber<T> where T : class, new () {
	private readonly ISubscriber? _subscriber;
	private string? _queue;

	public RedisBrokerChannelSubscriber (IBrokerChannel channel) : base (channel) {
	}

	public override void Disconnect () {
		if (_queue != null) {
			var redisChannel = new RedisChannel (_queue, RedisChannel.PatternMode.Literal);
			_subscriber?.Unsubscribe (redisChannel);
		}
		Channel?.Disconnect (this);
	}
}
