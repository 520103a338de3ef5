/*
 * Publishes Avro records to a Pub/Sub topic and subscribes handlers whose Reply acks or nacks each
 * message; defaults are a 30-second deadline and five attempts.
 */
using Avro.Specific;
using Google.Cloud.PubSub.V1;

namespace FENRENOR.Infrastructure.MessageBrokers.Abstract;

public interface IGooglePubSubService
{
    Task PublishMessage<T>(string topicId, T message) where T : ISpecificRecord, new();

    Task Subscribe(
        string topicId,
        string subscriptionId,
        Func<PubsubMessage, CancellationToken, Task<SubscriberClient.Reply>> handlerAsync,
        int acknowledgeDeadlineSecs = 30,
        int maxDeliveryAttempts = 5);
}
