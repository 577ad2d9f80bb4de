namespace QuaraNo.Common.MessageBroker;

/// <summary>
/// Names the channel of a message type and wraps messages in envelopes from this broker's origin.
/// </summary>
public abstract class MessageBrokerBase {
	public virtual string? Origin { get; protected set; }

	public virtual string GetMessageType (Type messageType) {
		return messageType.FullName!;
	}
	public virtual string GetMessageType<T> () {
		return GetMessageType (typeof (T));
	}

	public virtual MessageBrokerEnvelop<T> CreateEnvelop<T> (T message, int? ttl) {
		return CreateEnvelop (GetMessageType<T>(), message, ttl);
	}
	public virtual MessageBrokerEnvelop<T> CreateEnvelop<T> (string channelName, T message, int? ttl) {
		return new MessageBrokerEnvelop<T> {
			MsgId = Guid.NewGuid().ToString(),
			Channel = channelName,
			Origin = Origin,
			Ttl = ttl,
			Message = message
		};
	}
}
