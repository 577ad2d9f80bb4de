namespace QuaraNo.Common.MessageBroker;

/// <summary>
/// What the broker sends: the message with its id, channel, origin and time to live.
/// </summary>
public class MessageBrokerEnvelop<T> {
	public virtual string MsgId { get; set; } = null!;
	public virtual string Channel { get; set; } = null!;
	public virtual string? Origin { get; set; }
	public virtual int? Ttl { get; set; }
	public virtual T? Message { get; set; }
}
