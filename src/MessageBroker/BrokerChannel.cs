/*
 * Keeps the subscribers of one channel in an immutable list that is swapped atomically, so
 * Subscribers can be enumerated while other threads connect or disconnect; derived channels decide
 * how Push delivers.
 */
using System.Collections.Immutable;

namespace QuaraNo.Common.MessageBroker;

/// <summary>
/// Channel of one name that keeps its connected subscribers.
/// </summary>
public abstract class BrokerChannel<T> : IBrokerChannel where T : class, new () {
	private ImmutableList<IBrokerChannelSubscriber> _subscribers = [];

	public BrokerChannel () { }
	public BrokerChannel (string channelName, IMessageBrokerRegisterPersistentStorage persistentStorage) {
		ChannelName = channelName;
	}

	public virtual string ChannelName { get; set; } = null!;
	public virtual Type ChannelType { get; set; } = typeof (T);
	public virtual IReadOnlyList<IBrokerChannelSubscriber> Subscribers {
		get {
			return _subscribers;
		}
	}

	public virtual void Connect (IBrokerChannelSubscriber subscriber) {
		// Update reruns the lambda if another thread swapped the list first, so concurrent
		// connects are not lost; the same subscriber can be added twice.
		ImmutableInterlocked.Update (ref _subscribers, list => list.Add (subscriber));
	}
	public virtual void Disconnect (IBrokerChannelSubscriber subscriber) {
		// Remove drops only the first equal entry and leaves the list as it is when the subscriber
		// is absent.
		ImmutableInterlocked.Update (ref _subscribers, list => list.Remove (subscriber));
	}
	public virtual void UnsubscribeAll () {
		Interlocked.Exchange (ref _subscribers, []);
	}

	public abstract void Push<T1> (MessageBrokerEnvelop<T1> msg);
}
