/*
 * Declares the broker's register, publish and subscribe operations; overloads without a channel
 * name use the channel of the message type, which the tests expect to be the type's full name.
 */
namespace QuaraNo.Common.MessageBroker;

public interface IMessageBroker {
	string? PushRegister<T> (T? message) where T : class, new();
	string? PushRegister<T> (T? message, int? ttl) where T : class, new();
	string? PushRegister<T> (string? channelName, T? message) where T : class, new();
	string? PushRegister<T> (string? channelName, T? message, int? ttl) where T : class, new();
	void DeleteRegister (string? channelName);

	string? Publish<T> (T? message) where T : class, new();
	string? Publish<T> (T? message, int? ttl) where T : class, new();
	string? Publish<T> (string? channelName, T? message) where T : class, new();
	string? Publish<T> (string? topic, T? message, int? ttl) where T : class, new();
	string? Publish (string? channelName, object? message);
	/// <summary>
	/// Sends an envelope that is already serialized; the tests expect the count of subscribers that
	/// got it, 0 when there are none.
	/// </summary>
	long PublishMessage (string key, string value);

	BrokerChannelSubscriber<T>? Subscribe<T> () where T : class, new();
	BrokerChannelSubscriber<T>? Subscribe<T> (string? channelName) where T : class, new();
	BrokerChannelSubscriber<object>? SubscribeAll ();
}
