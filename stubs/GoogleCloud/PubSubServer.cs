// Stand-in for Google Cloud Pub/Sub, which these machines can't reach: a small in-memory server on
// 127.0.0.1 implementing the Publisher and Subscriber gRPC services over HTTP/2 without TLS, with only
// what the client library sends. Point the client at it with PUBSUB_EMULATOR_HOST=Host.
using System.Net;
using Google.Cloud.PubSub.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GoogleCloud;

public sealed class PubSubServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly PubSubState _state;

    private PubSubServer(WebApplication app, PubSubState state)
    {
        _app = app;
        _state = state;
    }

    /// <summary>
    /// host:port, the value of PUBSUB_EMULATOR_HOST.
    /// </summary>
    public string Host => new Uri(_app.Urls.First()).Authority;

    /// <summary>
    /// Every message published to the topic (full name), dead-lettered ones included.
    /// </summary>
    public IReadOnlyList<PubsubMessage> MessagesOf(string topic)
    {
        lock (_state) return _state.Topics.TryGetValue(topic, out var messages) ? messages.ToList() : [];
    }

    public Subscription? SubscriptionOf(string subscription)
    {
        lock (_state) return _state.Subscriptions.GetValueOrDefault(subscription)?.Config;
    }

    public static async Task<PubSubServer> StartAsync()
    {
        var state = new PubSubState();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, o => o.Protocols = HttpProtocols.Http2));
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        app.MapGrpcService<PublisherService>();
        app.MapGrpcService<SubscriberService>();
        await app.StartAsync();
        return new PubSubServer(app, state);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}

public class PubSubState
{
    public Dictionary<string, List<PubsubMessage>> Topics { get; } = new();
    public Dictionary<string, SubscriptionQueue> Subscriptions { get; } = new();
    private long _lastMessageId;

    /// <summary>
    /// Stores the message and queues it on each subscription of the topic. Call under the lock.
    /// </summary>
    public string Publish(string topic, PubsubMessage message)
    {
        var stored = message.Clone();
        stored.MessageId = (++_lastMessageId).ToString();
        stored.PublishTime = Timestamp.FromDateTime(DateTime.UtcNow);
        if (!Topics.TryGetValue(topic, out var messages)) Topics[topic] = messages = new();
        messages.Add(stored);
        // Every subscription of the topic gets the message; the service would apply a
        // subscription's filter, which this stub ignores.
        foreach (var queue in Subscriptions.Values.Where(s => s.Config.Topic == topic))
        {
            queue.Ready.Enqueue(new Delivery { Message = stored });
        }

        return stored.MessageId;
    }

    /// <summary>
    /// Hands out the messages ready for delivery, after returning those whose deadline passed; a
    /// message past its dead-letter policy's maximum moves to the dead-letter topic instead.
    /// </summary>
    public List<ReceivedMessage> Take(string subscription)
    {
        lock (this)
        {
            var queue = Subscriptions[subscription];
            var now = DateTime.UtcNow;
            foreach (var (ackId, expired) in queue.Outstanding.Where(o => o.Value.Deadline <= now).ToList())
            {
                queue.Outstanding.Remove(ackId);
                // Expired messages return to the queue at once; the service would also apply the
                // subscription's RetryPolicy backoff before redelivery.
                queue.Ready.Enqueue(expired);
            }

            var policy = queue.Config.DeadLetterPolicy;
            var received = new List<ReceivedMessage>();
            while (queue.Ready.TryDequeue(out var delivery))
            {
                delivery.Attempts++;
                if (policy != null && delivery.Attempts > (policy.MaxDeliveryAttempts > 0 ? policy.MaxDeliveryAttempts : 5))
                {
                    Publish(policy.DeadLetterTopic, delivery.Message);
                    continue;
                }

                var ackId = Guid.NewGuid().ToString("N");
                // Leases use the subscription's ack deadline; the service uses the
                // StreamAckDeadlineSeconds sent in the streaming pull request instead.
                delivery.Deadline = now.AddSeconds(queue.Config.AckDeadlineSeconds);
                queue.Outstanding[ackId] = delivery;
                received.Add(new ReceivedMessage { AckId = ackId, Message = delivery.Message, DeliveryAttempt = policy == null ? 0 : delivery.Attempts });
            }

            return received;
        }
    }

    /// <summary>
    /// Acknowledges the messages; a deadline of 0 seconds returns them for redelivery, another one
    /// extends their lease.
    /// </summary>
    public void Settle(string subscription, IEnumerable<string> ackIds, int? deadlineSeconds)
    {
        lock (this)
        {
            // An unknown subscription throws KeyNotFoundException here, rather than the service's
            // NOT_FOUND status.
            var queue = Subscriptions[subscription];
            foreach (var ackId in ackIds)
            {
                if (!queue.Outstanding.TryGetValue(ackId, out var delivery)) continue;
                if (deadlineSeconds is null or 0) queue.Outstanding.Remove(ackId);
                // Deadlines beyond 600 seconds are accepted here, while the service rejects them.
                if (deadlineSeconds == 0) queue.Ready.Enqueue(delivery);
                else if (deadlineSeconds > 0) delivery.Deadline = DateTime.UtcNow.AddSeconds(deadlineSeconds.Value);
            }
        }
    }
}

public class SubscriptionQueue
{
    public required Subscription Config { get; init; }
    public Queue<Delivery> Ready { get; } = new();
    public Dictionary<string, Delivery> Outstanding { get; } = new();
}

public class Delivery
{
    public required PubsubMessage Message { get; init; }
    public int Attempts { get; set; }
    public DateTime Deadline { get; set; }
}

public class PublisherService(PubSubState state) : Publisher.PublisherBase
{
    public override Task<Topic> CreateTopic(Topic request, ServerCallContext context)
    {
        lock (state)
        {
            if (!state.Topics.TryAdd(request.Name, new())) throw new RpcException(new Status(StatusCode.AlreadyExists, "Topic already exists"));
            return Task.FromResult(request);
        }
    }

    public override Task<ListTopicsResponse> ListTopics(ListTopicsRequest request, ServerCallContext context)
    {
        lock (state)
        {
            // All matching topics come back in one response; the page size and page token are
            // ignored.
            var names = state.Topics.Keys.Where(name => name.StartsWith(request.Project + "/topics/"));
            return Task.FromResult(new ListTopicsResponse { Topics = { names.Select(name => new Topic { Name = name }) } });
        }
    }

    public override Task<PublishResponse> Publish(PublishRequest request, ServerCallContext context)
    {
        lock (state)
        {
            if (!state.Topics.ContainsKey(request.Topic)) throw new RpcException(new Status(StatusCode.NotFound, "Topic not found"));
            // Empty messages are accepted here; the service rejects a message that has neither
            // data nor attributes.
            return Task.FromResult(new PublishResponse { MessageIds = { request.Messages.Select(m => state.Publish(request.Topic, m)) } });
        }
    }
}

public class SubscriberService(PubSubState state, IHostApplicationLifetime lifetime) : Subscriber.SubscriberBase
{
    public override Task<Subscription> CreateSubscription(Subscription request, ServerCallContext context)
    {
        lock (state)
        {
            if (!state.Topics.ContainsKey(request.Topic)) throw new RpcException(new Status(StatusCode.NotFound, "Topic not found"));
            if (state.Subscriptions.ContainsKey(request.Name)) throw new RpcException(new Status(StatusCode.AlreadyExists, "Subscription already exists"));
            // Zero becomes 10 seconds, as in the service. Other values are not checked against the
            // service's 10-to-600-second range, and MaxDeliveryAttempts is not checked against its
            // 5-to-100 range.
            if (request.AckDeadlineSeconds == 0) request.AckDeadlineSeconds = 10;
            state.Subscriptions[request.Name] = new SubscriptionQueue { Config = request };
            return Task.FromResult(request);
        }
    }

    public override Task<ListSubscriptionsResponse> ListSubscriptions(ListSubscriptionsRequest request, ServerCallContext context)
    {
        lock (state)
        {
            var subscriptions = state.Subscriptions.Values.Select(s => s.Config).Where(s => s.Name.StartsWith(request.Project + "/subscriptions/"));
            return Task.FromResult(new ListSubscriptionsResponse { Subscriptions = { subscriptions } });
        }
    }

    public override Task<Empty> Acknowledge(AcknowledgeRequest request, ServerCallContext context)
    {
        state.Settle(request.Subscription, request.AckIds, null);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> ModifyAckDeadline(ModifyAckDeadlineRequest request, ServerCallContext context)
    {
        state.Settle(request.Subscription, request.AckIds, request.AckDeadlineSeconds);
        return Task.FromResult(new Empty());
    }

    public override async Task StreamingPull(IAsyncStreamReader<StreamingPullRequest> requestStream, IServerStreamWriter<StreamingPullResponse> responseStream, ServerCallContext context)
    {
        if (!await requestStream.MoveNext()) return;
        var subscription = requestStream.Current.Subscription;
        lock (state)
        {
            if (!state.Subscriptions.ContainsKey(subscription)) throw new RpcException(new Status(StatusCode.NotFound, "Subscription not found"));
        }

        Apply(subscription, requestStream.Current);
        var reading = Task.Run(async () =>
        {
            try
            {
                while (await requestStream.MoveNext()) Apply(subscription, requestStream.Current);
            }
            catch (Exception) when (context.CancellationToken.IsCancellationRequested)
            {
            }
        });

        while (!reading.IsCompleted && !context.CancellationToken.IsCancellationRequested && !lifetime.ApplicationStopping.IsCancellationRequested)
        {
            var received = state.Take(subscription);
            // Flow control is ignored here: every ready message goes out in a single response.
            if (received.Count > 0) await responseStream.WriteAsync(new StreamingPullResponse { ReceivedMessages = { received } });
            else await Task.Delay(20);
        }
    }

    private void Apply(string subscription, StreamingPullRequest request)
    {
        state.Settle(subscription, request.AckIds, null);
        for (var i = 0; i < request.ModifyDeadlineAckIds.Count; i++)
        {
            state.Settle(subscription, [request.ModifyDeadlineAckIds[i]], request.ModifyDeadlineSeconds[i]);
        }
    }
}
