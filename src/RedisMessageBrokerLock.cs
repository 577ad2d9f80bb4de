/*
 * A Redis lock built from a broker's application lifetime and settings; the base constructor still
 * opens its own connection instead of sharing the broker's.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RedLockNet;
using RedLockNet.SERedis;
using QuaraNo.Common.Threading;

namespace QuaraNo.Common.MessageBroker.Redis;

public class RedisMessageBrokerLock<T, TK> : RedisLock<T, TK> where TK : struct {
	
	private readonly RedisMessageBroker _broker;

	public RedisMessageBrokerLock(RedisMessageBroker broker) :base(broker.ApplicationLifetime, broker.Settings){ }

}
