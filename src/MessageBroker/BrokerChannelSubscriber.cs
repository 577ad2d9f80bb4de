/*
 * Turns each JSON envelope pushed to a subscriber into a typed envelope and queues it in an
 * unbounded channel that readers drain through Messages; derived subscribers decide how to detach.
 */
using System.Threading.Channels;
using Newtonsoft.Json;

namespace QuaraNo.Common.MessageBroker;

/// <summary>
/// Subscriber of a channel; the messages pushed to it wait in Messages in arrival order.
/// </summary>
public abstract class BrokerChannelSubscriber<T> : IBrokerChannelSubscriber where T : class, new () {
	protected readonly Channel<MessageBrokerEnvelop<T>> _messages = System.Threading.Channels.Channel.CreateUnbounded<MessageBrokerEnvelop<T>>();

	public BrokerChannelSubscriber (IBrokerChannel channel) {
		Channel = channel;
	}

	public virtual IBrokerChannel? Channel { get; }
	public virtual ChannelReader<MessageBrokerEnvelop<T>> Messages {
		get {
			return _messages.Reader;
		}
	}

	public virtual void Push (string message) {
		var envelop = JsonConvert.DeserializeObject<MessageBrokerEnvelop<T>> (message);
		// JSON that reads as null is dropped, while malformed JSON throws out of Push.
		if (envelop != null) {
			_messages.Writer.TryWrite (envelop);
		}
	}

	public abstract void Disconnect ();
}
