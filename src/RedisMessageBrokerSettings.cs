/*
 * Connection options for the Redis broker and lock. Unset options fall back when the connection is
 * built: no abort on connect failure, a 5 000 ms connect timeout and no TLS.
 */
namespace QuaraNo.Common.MessageBroker.Redis;

public class RedisMessageBrokerSettings {

	public RedisMessageBrokerSettings() { }
	public RedisMessageBrokerSettings (RedisMessageBrokerSettings settings) {
		Hostname = settings.Hostname;
		Port = settings.Port;
		AbortOnConnectFail = settings.AbortOnConnectFail;
		ConnectTimeout = settings.ConnectTimeout;
		SSL = settings.SSL;
		// A copy always ends up with a client ID, defaulting to the machine name.
		ClientID = settings.ClientID ?? Environment.MachineName;
	}

    public virtual string Hostname { get; set; } = "localhost";
	public virtual int? Port { get; set; } = 6379;

	public virtual bool? AbortOnConnectFail { get; set; }
	public virtual int? ConnectTimeout { get; set; }
	public virtual bool? SSL { get; set; }
	public virtual string? ClientID { get; set; }
}
