/*
 * Lets subscribers join and leave a channel, or clears them all.
 */
namespace QuaraNo.Common.MessageBroker;

public interface IBrokerChannel {
	void Connect (IBrokerChannelSubscriber subscriber);
	void Disconnect (IBrokerChannelSubscriber subscriber);
	void UnsubscribeAll ();
}
