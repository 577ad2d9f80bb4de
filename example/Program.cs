/*
 * Starts a generic host, builds a Redis broker tied to its lifetime, publishes two greetings and
 * reads them back, shows a register value reaching a subscriber made after it was set, runs an
 * action under a lock, then stops the host and disposes the broker.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using QuaraNo.Common.MessageBroker.Redis;

// Uses the Redis on localhost:6379 that the README starts.
using var host = Host.CreateApplicationBuilder (args).Build();
await host.StartAsync();
var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
var broker = new RedisMessageBroker (new RedisMessageBrokerSettings { ClientID = "example" }, lifetime);

// Subscribe comes before Publish because a published message reaches only the subscribers that
// exist when it is sent.
var subscriber = broker.Subscribe<Greeting>()!;
broker.Publish (new Greeting { Text = "hello" });
broker.Publish (new Greeting { Text = "world" });
for (var i = 0; i < 2; i++) {
	var envelop = await subscriber.Messages.ReadAsync();
	Console.WriteLine ($"subscriber read \"{envelop.Message!.Text}\" from {envelop.Origin} on channel {envelop.Channel}");
}

broker.PushRegister ("example-status", new Greeting { Text = "ready" });
var late = broker.Subscribe<Greeting> ("example-status")!;
// TryRead does not wait, so stored stays null if the register value was not already queued when
// Subscribe returned.
late.Messages.TryRead (out var stored);
Console.WriteLine ($"subscriber made afterwards read the register at once: \"{stored?.Message!.Text}\"");

using var brokerLock = new RedisMessageBrokerLock<Greeting, int> (broker);
// Returns false without running the action when another holder has the lock on value 1.
var ran = brokerLock.LockedAction (1, TimeSpan.FromSeconds (1), token => Console.WriteLine ("running under the lock"));
Console.WriteLine ($"locked action ran: {ran}");

lifetime.StopApplication();
await host.StopAsync();
broker.Dispose();
Console.WriteLine ("stopped and disposed");

public class Greeting {
	public string? Text { get; set; }
}
