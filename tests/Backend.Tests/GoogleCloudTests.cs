/*
 * Exercises the Pub/Sub and Cloud Storage services against a local Pub/Sub server and an in-memory
 * StorageClient. InitializeAsync starts the server, points the emulator host variable at it and
 * builds the one service provider every test resolves from; DisposeAsync tears both down again.
 * SampleHandler records each delivery in a static queue, so the subscribe and handler tests
 * inspect what it received after the messages have flowed through the base class.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using FENRENOR.Infrastructure.Application;
using FENRENOR.Infrastructure.MessageBrokers.Abstract;
using FENRENOR.Infrastructure.MessageBrokers.MessageHandler;
using FENRENOR.Infrastructure.Serialization.Binary;
using FENRENOR.Infrastructure.Storages.GoogleCloudStorage.Abstract;
using Google.Cloud.PubSub.V1;
using Google.Cloud.Storage.V1;
using Google.Protobuf;
using GoogleCloud;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PegasusLoggingService.Business.Abstract;
using WellaTec.Application.Options;

namespace Backend.Tests;

/// <summary>
/// Throws on "broken"; for any other record it stores the name and whether the provider handed in
/// can resolve the Pub/Sub service.
/// </summary>
public class SampleHandler : BasePubSubMessageHandler<SampleRecord>
{
    /// <summary>
    /// Static, so it outlives each test instance and keeps entries from earlier tests; assertions
    /// look for specific names.
    /// </summary>
    public static readonly ConcurrentQueue<(string Name, bool HasProvider)> Received = new();

    protected override Task<SubscriberClient.Reply> OnMessageReceived(SampleRecord data, IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        // The exception leaves the handler, and the handler test expects the base class to log it
        // and answer Nack.
        if (data.Name == "broken") throw new InvalidOperationException("broken");
        // The entry is added before the reply is chosen. On the first "retry" delivery the count
        // is already 1, which gives Nack; on the redelivery it is 2, which gives Ack.
        Received.Enqueue((data.Name, serviceProvider.GetService<IGooglePubSubService>() != null));
        // The first delivery of "retry" is refused, so that it comes again.
        return Task.FromResult(data.Name == "retry" && Received.Count(r => r.Name == "retry") == 1 ? SubscriberClient.Reply.Nack : SubscriberClient.Reply.Ack);
    }
}

/// <summary>
/// xUnit makes a new instance per test, so InitializeAsync and DisposeAsync run around every test
/// and each test gets its own server and provider.
/// </summary>
public class GoogleCloudTests : IAsyncLifetime
{
    /// <summary>
    /// Collects log entries from the provider so tests can check level and text.
    /// </summary>
    private readonly RecordingLoggerProvider _log = new();
    private PubSubServer _server = null!;
    private ServiceProvider _provider = null!;

    public async Task InitializeAsync()
    {
        // Started first because its Host must be in the environment before any Pub/Sub client is
        // built.
        _server = await PubSubServer.StartAsync();
        Environment.SetEnvironmentVariable("PUBSUB_EMULATOR_HOST", _server.Host);
        var services = _log.AddTo(new ServiceCollection()).AddSingleton<StorageClient>(new InMemoryStorageClient());
        // validateScopes makes the provider throw when a scoped service is taken from the root or
        // held by a singleton, which is why the storage test opens a scope.
        _provider = services.AddGooglePubSubService(ServiceAccount).AddGoogleStorageService(ServiceAccount).BuildServiceProvider(validateScopes: true);
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        await _provider.DisposeAsync();
    }

    /// <summary>
    /// Fills the service-account options that both services take. The private key is a new 2048-bit
    /// RSA key exported as PKCS#8 PEM on each call.
    /// </summary>
    private static void ServiceAccount(GcpServiceAccountOptions options)
    {
        options.Type = "service_account";
        options.ProjectId = "test-project";
        options.PrivateKeyId = "key-1";
        options.PrivateKey = RSA.Create(2048).ExportPkcs8PrivateKeyPem();
        options.ClientEmail = "backend@test-project.iam.gserviceaccount.com";
        options.ClientId = "1";
        options.TokenUri = "https://oauth2.googleapis.com/token";
    }

    /// <summary>
    /// Polls every 100 ms for up to 300 rounds, about 30 seconds. The final assert fails the test
    /// if the condition is still false after the last delay.
    /// </summary>
    private async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 300 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public async Task PublishMessage_CreatesTheTopicOnceAndPublishesAvro()
    {
        var pubSub = _provider.GetRequiredService<IGooglePubSubService>();

        await pubSub.PublishMessage("orders", new SampleRecord { Name = "first", Count = 1 });
        await pubSub.PublishMessage("orders", new SampleRecord { Name = "second", Count = 2 });

        // The full topic path combines the ProjectId from ServiceAccount with the topic id.
        var messages = _server.MessagesOf("projects/test-project/topics/orders");
        Assert.Equal(new[] { "first", "second" }, messages.Select(m => AvroSerializer.Deserialize<SampleRecord>(m.Data.ToByteArray()).Name));
        // The logged id must be the id the server assigned to the second message.
        Assert.True(_log.Contains(LogLevel.Information, $"PubSub message sent. TopicId='orders', Id='{messages[1].MessageId}'"));
        Assert.False(_log.Contains(LogLevel.Error, "Error publishing"));
        // ThrowsAnyAsync also accepts derived exceptions such as ArgumentNullException.
        await Assert.ThrowsAnyAsync<ArgumentException>(() => pubSub.PublishMessage("", new SampleRecord()));
    }

    [Fact]
    public async Task Subscribe_DeliversDecodedRecordsAndRedeliversANack()
    {
        // The value 7 is expected both in the dead-letter policy and as the denominator of the
        // attempt log lines.
        PubSubSubscriber.Subscribe<SampleHandler>(_provider, "invoices", "invoices-handler", maxDeliveryAttempts: 7);
        // The subscription must exist before publishing, because Pub/Sub does not deliver a
        // message to a subscription created after it was published.
        await WaitFor(() => _server.SubscriptionOf("projects/test-project/subscriptions/invoices-handler") != null);
        await _provider.GetRequiredService<IGooglePubSubService>().PublishMessage("invoices", new SampleRecord { Name = "retry", Count = 1 });

        // Two "retry" entries show that the Nack on the first delivery caused a redelivery.
        await WaitFor(() => SampleHandler.Received.Count(r => r.Name == "retry") == 2);
        var subscription = _server.SubscriptionOf("projects/test-project/subscriptions/invoices-handler")!;
        // The 30-second ack deadline and the dead-letter topic are not passed here, so they come
        // from Subscribe's defaults.
        Assert.Equal(("projects/test-project/topics/invoices", 30), (subscription.Topic, subscription.AckDeadlineSeconds));
        Assert.Equal(("projects/test-project/topics/dead-letter", 7), (subscription.DeadLetterPolicy.DeadLetterTopic, subscription.DeadLetterPolicy.MaxDeliveryAttempts));
        Assert.All(SampleHandler.Received, r => Assert.True(r.HasProvider));
        // The first attempt logs the decoded record as JSON, with its Schema property shown as
        // null.
        Assert.True(_log.Contains(LogLevel.Information, "Attempt: (1/7). data={\"Schema\":null,\"Name\":\"retry\",\"Count\":1}"));
        // The redelivery carries delivery attempt 2, so the attempt shown in the log rises to 2 of
        // 7.
        await WaitFor(() => _log.Contains(LogLevel.Information, "Attempt: (2/7)."));
    }

    [Fact]
    public async Task Handler_AcksWhatItCannotHandleAndNacksFailures()
    {
        // Built by hand with Logger and ServiceProvider set directly, so ExecuteOnMessageReceived
        // can be called without a subscription.
        var handler = new SampleHandler { Logger = _provider.GetRequiredService<ILogService<SampleHandler>>(), ServiceProvider = _provider };
        // Wraps an Avro-encoded record and puts the attempt number in the
        // googclient_deliveryattempt attribute, which the base class reads.
        PubsubMessage Message(string name, int attempt) => new()
        {
            MessageId = name, Data = ByteString.CopyFrom(AvroSerializer.Serialize(new SampleRecord { Name = name })),
            Attributes = { ["googclient_deliveryattempt"] = attempt.ToString() }
        };

        // Attempt 6 is past the limit of 5 named in the log line below, so the message is acked
        // without reaching OnMessageReceived.
        Assert.Equal(SubscriberClient.Reply.Ack, await handler.ExecuteOnMessageReceived(Message("late", 6), default));
        // A single 0x01 byte does not decode as a record. Deserialization fails, and the message
        // is acked rather than redelivered.
        Assert.Equal(SubscriberClient.Reply.Ack, await handler.ExecuteOnMessageReceived(new PubsubMessage { MessageId = "junk", Data = ByteString.CopyFromUtf8("\u0001") }, default));
        // The handler's exception becomes a Nack, so the message can come again.
        Assert.Equal(SubscriberClient.Reply.Nack, await handler.ExecuteOnMessageReceived(Message("broken", 1), default));
        // Attempt 5 equals the limit and is still handled normally.
        Assert.Equal(SubscriberClient.Reply.Ack, await handler.ExecuteOnMessageReceived(Message("fine", 5), default));

        Assert.True(_log.Contains(LogLevel.Error, "Maximum attempts (5) have been executed for this job"));
        Assert.True(_log.Contains(LogLevel.Error, "Error on deserializing PubSub message 'junk'"));
        Assert.True(_log.Contains(LogLevel.Error, "Error executing message handler for message broken"));
        Assert.DoesNotContain(SampleHandler.Received, r => r.Name == "late");
    }

    [Fact]
    public async Task Storage_UploadsDownloadsCopiesAndDeletes()
    {
        // A scope is needed because the provider validates scopes.
        using var scope = _provider.CreateScope();
        var storage = scope.ServiceProvider.GetRequiredService<IGoogleStorageService>();
        // Headers must be set before ContentType, because FormFile stores the content type in its
        // headers.
        var form = new FormFile(new MemoryStream("a,b"u8.ToArray()), 0, 3, "file", "list.csv") { Headers = new HeaderDictionary(), ContentType = "text/csv" };

        await storage.UploadFile("docs", form, "list.csv");
        await storage.UploadPdf("docs", "%PDF"u8.ToArray(), "a.pdf");
        await storage.UploadXml("docs", "<a/>"u8.ToArray(), "a.xml");
        // Copies a.pdf and keeps the source; the next call moves a.xml by removing it from docs.
        await storage.CopyToOtherBucket("docs", "archive", "a.pdf");
        await storage.CopyToOtherBucket("docs", "archive", "a.xml", removeFromSource: true);
        // Deleting a missing name alongside an existing one must not throw.
        await storage.DeleteFiles("docs", "a.pdf", "missing.txt");

        Assert.Equal("a,b"u8.ToArray(), await storage.DownloadFile("docs", "list.csv"));
        Assert.Equal("text/csv", (await storage.GetFileInformation("docs", "list.csv"))!.ContentType);
        Assert.Equal("%PDF"u8.ToArray(), await storage.DownloadFile("archive", "a.pdf"));
        Assert.Equal("<a/>"u8.ToArray(), await storage.DownloadFile("archive", "a.xml"));
        // UploadPdf and UploadXml set their own content types, and the copy keeps them.
        Assert.Equal("application/pdf", (await storage.GetFileInformation("archive", "a.pdf"))!.ContentType);
        Assert.Equal("application/xml", (await storage.GetFileInformation("archive", "a.xml"))!.ContentType);
        // a.xml is gone from docs because of the move, and a.pdf is gone because of the delete;
        // both report null rather than throwing.
        Assert.Null(await storage.DownloadFile("docs", "a.xml"));
        Assert.Null(await storage.GetFileInformation("docs", "a.pdf"));
    }
}
