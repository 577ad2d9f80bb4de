namespace QuaraNo.Common.MessageBroker;

public interface IBrokerChannelSubscriber {
	/// <summary>
	/// Takes one message as the broker sent it: a JSON envelope.
	/// </summary>
	void Push (string message);
}
