/*
 * Runs the Redis broker against a live server: each test builds a broker on its own lifetime,
 * names its channels and registers after a random name so runs do not collide, and reads
 * deliveries through Next. The facts check delivery order, named against type channels, registers,
 * presence across connections, receiver counts, disconnecting and shutdown through the lifetime.
 */
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;

namespace QuaraNo.Common.MessageBroker.Redis.Tests;

public class Note {
	public string? Text { get; set; }
}
public class Tick {
}

/// <summary>
/// Runs against the Redis on localhost:6379 that .ci/run starts, with keyspace events for strings on.
/// </summary>
public class BrokerTests : IDisposable {
	protected readonly ApplicationLifetime _lifetime = new (NullLogger<ApplicationLifetime>.Instance);
	protected readonly RedisMessageBroker _broker;
	protected readonly string _name = "tests-" + Guid.NewGuid();

	public BrokerTests () {
		_broker = NewBroker();
	}
	/// <summary>
	/// Also runs after a test that disposed the broker itself, so a second Dispose must not throw.
	/// </summary>
	public void Dispose () {
		_broker.Dispose();
	}

	protected RedisMessageBroker NewBroker () {
		return new RedisMessageBroker (new RedisMessageBrokerSettings { ClientID = "tests" }, _lifetime);
	}
	/// <summary>
	/// ReadAsync throws once the five seconds pass, so a missing message fails the test instead of
	/// hanging it.
	/// </summary>
	protected static async Task<MessageBrokerEnvelop<T>> Next<T> (BrokerChannelSubscriber<T> subscriber) where T : class, new () {
		using var timeout = new CancellationTokenSource (TimeSpan.FromSeconds (5));
		return await subscriber.Messages.ReadAsync (timeout.Token);
	}

	[Fact]
	public void BrokerNeedsClientIdThatTheSettingsCopyFills () {
		var error = Assert.Throws<Exception> (() => new RedisMessageBroker (new RedisMessageBrokerSettings(), _lifetime));
		Assert.Equal ("ClientID not set for origin", error.Message);

		// The copy constructor fills an empty ClientID with the machine name, which then becomes
		// the origin.
		using var broker = new RedisMessageBroker (new RedisMessageBrokerSettings (new RedisMessageBrokerSettings()), _lifetime);
		Assert.Equal (Environment.MachineName, broker.Origin);
	}

	[Fact]
	public async Task PublishReachesEveryTypeSubscriberInOrder () {
		var first = _broker.Subscribe<Note>()!;
		// Both subscribers of the type get every message; they do not compete for them.
		var second = _broker.Subscribe<Note>()!;
		var id = _broker.Publish (new Note { Text = "one" });
		_broker.Publish (new Note { Text = "two" }, 30);

		foreach (var subscriber in new[] { first, second }) {
			var one = await Next (subscriber);
			// The first publish had no ttl, so Ttl is null; the origin is the ClientID and the
			// channel is the type's full name.
			Assert.Equal ((id, "tests", typeof (Note).FullName, null, "one"), (one.MsgId, one.Origin, one.Channel, one.Ttl, one.Message!.Text));
			var two = await Next (subscriber);
			Assert.Equal ((30, "two"), (two.Ttl, two.Message!.Text));
		}
	}

	[Fact]
	public async Task NamedChannelTakesOnlyItsOwnMessages () {
		var typed = _broker.Subscribe<Note>()!;
		var named = _broker.Subscribe<Note> (_name)!;
		_broker.Publish (_name, new Note { Text = "generic" });
		// Casting to object picks the non-generic Publish, which is expected to land on the same
		// channel, after the generic one.
		_broker.Publish (_name, (object)new Note { Text = "object" });
		_broker.Publish (new Note { Text = "typed" });

		var generic = await Next (named);
		var viaObject = await Next (named);
		Assert.Equal (("generic", "object", _name), (generic.Message!.Text, viaObject.Message!.Text, viaObject.Channel));
		Assert.Equal ("typed", (await Next (typed)).Message!.Text);

		// An empty channel name and a string message are each rejected.
		Assert.Throws<ArgumentNullException> (() => _broker.Publish ("", (object)new Note()));
		Assert.Equal ("Message is not an object", Assert.Throws<Exception> (() => _broker.Publish (_name, (object)"text")).Message);
	}

	[Fact]
	public async Task PublishOfObjectGoesToTheChannelOfItsRealType () {
		var typed = _broker.Subscribe<Note>()!;
		// T is object, yet the envelope is expected on the channel of the runtime type Note.
		_broker.Publish<object> (new Note { Text = "real" });

		var received = await Next (typed);
		Assert.Equal ((typeof (Note).FullName, "real"), (received.Channel, received.Message!.Text));
	}

	[Fact]
	public async Task RegisterKeepsTheLatestValueUntilDeleted () {
		_broker.PushRegister (_name, new Note { Text = "stored" });
		Assert.Equal ([_name], _broker.ExistingChannels (_name));

		var late = _broker.Subscribe<Note> (_name)!;
		// TryRead rather than Next: the stored value must already be queued when Subscribe
		// returns.
		Assert.True (late.Messages.TryRead (out var stored));
		Assert.Equal ("stored", stored.Message!.Text);

		_broker.PushRegister (_name, new Note { Text = "changed" }, 10);
		Assert.Equal ("changed", (await Next (late)).Message!.Text);

		// Pushing null removes the register.
		_broker.PushRegister<Note> (_name, null);
		Assert.Empty (_broker.ExistingChannels (_name));

		_broker.PushRegister (_name + ":a", new Note());
		_broker.PushRegister (_name + ":b", new Note());
		// DeleteRegister takes a pattern, so ':*' removes both entries.
		_broker.DeleteRegister (_name + ":*");
		Assert.Empty (_broker.ExistingChannels (_name + "*"));
	}

	[Fact]
	public void HasChannelCountsSubscribersOfAnyConnection () {
		Assert.False (_broker.HasChannel<Note> (_name));
		using var other = NewBroker();
		// A subscription made on another broker counts, so HasChannel does not depend on this
		// instance's own subscribers.
		other.Subscribe<Note> (_name);
		other.Subscribe<Tick>();

		Assert.True (_broker.HasChannel<Note> (_name));
		Assert.True (_broker.HasChannel<Tick>());
	}

	[Fact]
	public async Task PublishMessageCountsReceivers () {
		var envelop = JsonConvert.SerializeObject (_broker.CreateEnvelop (_name, new Note { Text = "raw" }, null));
		// With no subscriber the publish reaches nobody; the same envelope reaches one receiver
		// once named subscribes.
		Assert.Equal (0, _broker.PublishMessage (_name, envelop));

		var named = _broker.Subscribe<Note> (_name)!;
		Assert.Equal (1, _broker.PublishMessage (_name, envelop));
		Assert.Equal ("raw", (await Next (named)).Message!.Text);
	}

	[Fact]
	public async Task DisconnectedSubscriberReceivesNothingMore () {
		var gone = _broker.Subscribe<Note> (_name)!;
		var staying = _broker.Subscribe<Note> (_name)!;
		gone.Disconnect();
		_broker.Publish (_name, new Note { Text = "after" });

		Assert.Equal ("after", (await Next (staying)).Message!.Text);
		Assert.False (gone.Messages.TryRead (out _));
	}

	[Fact]
	public async Task StoppingTheLifetimeUnsubscribesAndDisposeCloses () {
		_broker.Subscribe<Note>();
		Assert.True (_broker.HasChannel<Note>());

		_lifetime.StopApplication();
		// Polls up to 50 times 100 ms, about 5 s, for the unsubscribe that stopping the lifetime
		// is expected to cause.
		for (var i = 0; i < 50 && _broker.HasChannel<Note>(); i++) {
			await Task.Delay (100);
		}
		Assert.False (_broker.HasChannel<Note>());
		// After the stop, Subscribe returns null.
		Assert.Null (_broker.Subscribe<Note>());

		_broker.Dispose();
		Assert.ThrowsAny<ObjectDisposedException> (() => _broker.PublishMessage (_name, "closed"));
	}

	[Fact]
	public void ChannelThatNeverListenedHasNothingToUnsubscribe () {
		// A channel made with the parameterless constructor and never connected must take
		// UnsubscribeAll without throwing.
		new RedisBrokerChannel<Note>().UnsubscribeAll();
	}
}
