namespace QuaraNo.Common.MessageBroker;

/// <summary>
/// Storage of register values, handed to channels.
/// </summary>
public interface IMessageBrokerRegisterPersistentStorage {
}
