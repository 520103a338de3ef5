/*
 * Publishes Avro-serialized messages to Google Pub/Sub and runs subscribers that pass each message
 * to a handler supplied by the caller. Credentials come from the injected service-account options
 * serialized to JSON. Each publish and each subscribe attempt builds fresh clients. It first makes
 * sure the topic exists and, for subscribers, that the subscription exists with a dead-letter
 * policy. The list and create admin calls share one retry policy, and failures are logged before
 * they are rethrown.
 */
using Avro.Specific;
using Google.Api.Gax;
using Google.Api.Gax.Grpc;
using Google.Api.Gax.ResourceNames;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.PubSub.V1;
using Grpc.Core;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using WellaTec.Application.Options;
using PegasusLoggingService.Business.Abstract;
using FENRENOR.Infrastructure.MessageBrokers.Abstract;
using FENRENOR.Infrastructure.Serialization.Binary;

namespace WellaTec.MessageBrokers.Concrete;

public class GooglePubSubService : IGooglePubSubService
{
    /// <summary>
    /// Used for admin list and create calls. It retries transient errors up to 5 attempts, waiting
    /// 10s, 20s, 40s, then 60s, since the 1-minute cap stops further growth.
    /// </summary>
    private static readonly CallSettings _retryCallSettings = CallSettings.FromRetry(RetrySettings.FromExponentialBackoff(
        maxAttempts: 5,
        initialBackoff: TimeSpan.FromSeconds(10),
        maxBackoff: TimeSpan.FromMinutes(1),
        backoffMultiplier: 2.0,
        retryFilter: RetrySettings.FilterForStatusCodes(StatusCode.Unavailable, StatusCode.DeadlineExceeded, StatusCode.ResourceExhausted, StatusCode.Aborted)));

    /// <summary>
    /// Topic id, in the same project, set as the dead-letter topic of every subscription this class
    /// creates.
    /// </summary>
    private const string _deadLetterTopic = "dead-letter";
    /// <summary>
    /// Number of failures Subscribe logs and retries before the next failure is rethrown.
    /// </summary>
    private const int _subscriptionTryCount = 10;
    private readonly GcpServiceAccountOptions _serviceAccount;
    private readonly ILogService<GooglePubSubService> _logService;

    public GooglePubSubService(
        IOptions<GcpServiceAccountOptions> serviceAccountOptions,
        ILogService<GooglePubSubService> logService)
    {
        _logService = logService;
        _serviceAccount = serviceAccountOptions.Value;
    }

    /// <summary>
    /// Publishing failures are logged and thrown to the caller.
    /// </summary>
    public async Task PublishMessage<T>(string topicId, T message) where T : ISpecificRecord, new()
    {
        try
        {
            // A new publisher client is built, and topic existence checked, on every publish; it is
            // shut down once the message is sent.
            await using PublisherClient publisher = await GetPublisherClient(topicId);

            // The serialized bytes become the message body as they are; no attributes or ordering
            // key are set.
            byte[] data = AvroSerializer.Serialize(message);
            string messageId = await publisher.PublishAsync(data);
            _logService.LogInformation($"PubSub message sent. TopicId='{topicId}', Id='{messageId}'");
        }
        catch (Exception ex)
        {
            _logService.LogError($"Error publishing PubSub message. TopicId: " + topicId, ex);
            throw;
        }
    }

    /// <summary>
    /// Retries creation and start every 5 seconds, and throws the error of the 11th failed attempt.
    /// </summary>
    public async Task Subscribe(
        string topicId,
        string subscriptionId,
        Func<PubsubMessage, CancellationToken, Task<SubscriberClient.Reply>> handlerAsync,
        int acknowledgeDeadlineSecs = 30,
        int maxDeliveryAttempts = 5)
    {
        // Counts failures across attempts and is never reset. Example: failures 1 to 10 each log,
        // wait and retry. Failure 11 sets tryCount to 11, which exceeds 10, so it rethrows.
        int tryCount = 0;

        bool success;

        do
        {
            try
            {
                // Create Pub/Sub subscriber client
                SubscriberClient subscriber = await GetSubscriberClient(topicId, subscriptionId, acknowledgeDeadlineSecs, maxDeliveryAttempts);

                // The task from StartAsync completes only when the subscriber stops, so this await
                // lasts for the subscriber's whole run. A fault while it runs is caught below as a
                // failed attempt, and the next try builds a new client.
                await subscriber.StartAsync(handlerAsync);

                success = true;
            }
            catch (Exception ex)
            {
                tryCount++;
                success = false;

                _logService.LogError($"Failed to subscribe PubSub subscription '{subscriptionId}' with topic '{topicId}'. Tried {tryCount}/{_subscriptionTryCount}",
                    ex);

                if (tryCount > _subscriptionTryCount)
                {
                    throw;
                }

                await Task.Delay(5000);
            }
        }
        while (!success && tryCount <= _subscriptionTryCount);
    }

    #region Private

    private async Task<PublisherClient> GetPublisherClient(string topicId)
    {
        // The credential and topic name are rebuilt from the options on every publish; nothing is
        // cached between calls.
        var credential = GetCredentials(_serviceAccount);
        var topicName = new TopicName(_serviceAccount.ProjectId, topicId);

        // Publishing to a topic id that does not yet exist in the project creates the topic first.
        await CreateTopicIfNotExist(credential, topicName);

        // EmulatorOrProduction targets the Pub/Sub emulator when its host environment variable is
        // set, and the real service otherwise.
        var builder = new PublisherClientBuilder
        {
            ChannelCredentials = Grpc.Auth.GoogleGrpcCredentials.ToChannelCredentials(credential),
            TopicName = topicName,
            EmulatorDetection = EmulatorDetection.EmulatorOrProduction
        };

        return await builder.BuildAsync();
    }

    private async Task<SubscriberClient> GetSubscriberClient(string topicId, string subscriptionId, int acknowledgeDeadlineSecs, int maxDeliveryAttempts)
    {
        try
        {
            GoogleCredential credential = GetCredentials(_serviceAccount);
            TopicName topicName = new TopicName(_serviceAccount.ProjectId, topicId);
            SubscriptionName subscriptionName = new SubscriptionName(_serviceAccount.ProjectId, subscriptionId);

            await CreateTopicIfNotExist(credential, topicName);
            // The topic must exist before a subscription on it can be created, so this order is
            // required.
            await CreateSubscriptionIfNotExist(credential, _serviceAccount.ProjectId, topicName, subscriptionName, acknowledgeDeadlineSecs, maxDeliveryAttempts);

            SubscriberClientBuilder builder = new SubscriberClientBuilder
            {
                ChannelCredentials = Grpc.Auth.GoogleGrpcCredentials.ToChannelCredentials(credential),
                SubscriptionName = subscriptionName,
                EmulatorDetection = EmulatorDetection.EmulatorOrProduction
            };
            return await builder.BuildAsync();
        }
        catch (Exception ex)
        {
            // Subscribe logs the rethrown error too, so a failure here yields two error entries
            // per attempt.
            _logService.LogError("Error getting the subscriber client. SubscriptionId " + subscriptionId + ". TopicId: " + topicId, ex);
            throw;
        }
    }

    /// <summary>
    /// Lists every topic in the project, then creates this one if absent. Two callers racing can
    /// both try to create it; the one that finds it already created goes on.
    /// </summary>
    private async Task CreateTopicIfNotExist(GoogleCredential credential, TopicName topicName)
    {
        PublisherServiceApiClientBuilder publisherServiceBuilder = new PublisherServiceApiClientBuilder
        {
            ChannelCredentials = Grpc.Auth.GoogleGrpcCredentials.ToChannelCredentials(credential),
            EmulatorDetection = EmulatorDetection.EmulatorOrProduction
        };
        PublisherServiceApiClient publisherService = await publisherServiceBuilder.BuildAsync();

        // ToList pulls every page of the project's topics, and each page request uses the retry
        // settings, so the cost grows with the number of topics.
        var topics = publisherService.ListTopics(new ProjectName(_serviceAccount.ProjectId), callSettings: _retryCallSettings).ToList();

        if (topics.All(x => x.TopicName != topicName))
        {
            try
            {
                await publisherService.CreateTopicAsync(topicName, callSettings: _retryCallSettings);
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.AlreadyExists)
            {
            }
        }
    }

    private async Task CreateSubscriptionIfNotExist(GoogleCredential credential, string projectId, TopicName topicName, SubscriptionName subscriptionName, int acknowledgeDeadlineSecs, int maxDeliveryAttempts)
    {
        SubscriberServiceApiClientBuilder subscriberServiceApiClientBuilder = new SubscriberServiceApiClientBuilder
        {
            ChannelCredentials = Grpc.Auth.GoogleGrpcCredentials.ToChannelCredentials(credential),
            EmulatorDetection = EmulatorDetection.EmulatorOrProduction
        };
        SubscriberServiceApiClient subscriberService = await subscriberServiceApiClientBuilder.BuildAsync();

        // DeadLetterPolicy takes the full resource name as a string,
        // projects/{project}/topics/dead-letter, not a bare id.
        var deadLetterTopic = TopicName.FromProjectTopic(projectId, _deadLetterTopic).ToString();

        Subscription subscriptionRequest = new Subscription
        {
            SubscriptionName = subscriptionName,
            TopicAsTopicName = topicName,
            DeadLetterPolicy = new DeadLetterPolicy
            {
                DeadLetterTopic = deadLetterTopic,
                MaxDeliveryAttempts = maxDeliveryAttempts   //Once the max delivery attempts is exceeded, the message is sent to the dead-letter-topic
            },
            AckDeadlineSeconds = acknowledgeDeadlineSecs
        };

        // Only the name is compared, so an existing subscription keeps its topic, ack deadline and
        // delivery limit even if later calls pass other values.
        IReadOnlyList<Subscription> subscriptions = subscriberService.ListSubscriptions(new ProjectName(_serviceAccount.ProjectId), callSettings: _retryCallSettings).ToList();

        if (subscriptions.All(x => x.SubscriptionName != subscriptionName))
        {
            // Here, unlike topic creation, an AlreadyExists error from a concurrent creator is not
            // caught. It reaches Subscribe, which counts a failed attempt and retries, and the
            // retry then finds the subscription listed.
            await subscriberService.CreateSubscriptionAsync(subscriptionRequest, callSettings: _retryCallSettings);
        }
    }

    /// <summary>
    /// Serializes any object with default Newtonsoft settings and parses the result as a
    /// credential. The object's property names must therefore match the fields of a service-account
    /// key JSON.
    /// </summary>
    private static GoogleCredential GetCredentials(object serviceAccountDetails)
    {
        string accountDetails = JsonConvert.SerializeObject(serviceAccountDetails);

        return GoogleCredential.FromJson(accountDetails);
    }

    #endregion
}
