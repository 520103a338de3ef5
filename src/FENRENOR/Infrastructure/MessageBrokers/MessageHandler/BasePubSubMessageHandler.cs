/*
 * Turns raw Pub/Sub messages into typed Avro records for a subclass and decides the Ack or Nack
 * reply. PubSubSubscriber.Subscribe creates the handler, fills in its provider, logger, topic,
 * subscription and retry limit, and registers ExecuteOnMessageReceived as the callback. That
 * method acknowledges and drops messages that are over-retried, cannot be decoded or decode to
 * null. It logs the record as JSON and then awaits OnMessageReceived, where a thrown exception
 * yields Nack so the message is delivered again.
 */
using Avro;
using Avro.Specific;
using Google.Api.Gax;
using Google.Cloud.PubSub.V1;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using PegasusLoggingService.Business.Abstract;
using PegasusLoggingService.Business.Data;
using FENRENOR.Infrastructure.MessageBrokers.Abstract;
using FENRENOR.Infrastructure.Serialization.Binary;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FENRENOR.Infrastructure.MessageBrokers.MessageHandler;


public abstract class BasePubSubMessageHandler
{
    /// <summary>
    /// Service Provider singleton
    /// </summary>
    internal IServiceProvider ServiceProvider { get; set; }
    public string TopicId { get; internal set; }
    public string SubscriptionId { get; internal set; }

    /// <summary>
    /// The subscription's maximum delivery attempts, handed on by PubSubSubscriber.Subscribe.
    /// </summary>
    internal int MaxRetryLimit { get; set; } = 5;


    public ILogService Logger { get; set; }

    /// <summary>
    /// Executes the on message received.
    /// </summary>
    /// <param name="message">Message.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    internal abstract Task<SubscriberClient.Reply> ExecuteOnMessageReceived(PubsubMessage message, CancellationToken cancellationToken);
}

public abstract class BasePubSubMessageHandler<T> : BasePubSubMessageHandler where T : ISpecificRecord, new()
{
    /// <summary>
    /// Subclasses do their work here; the reply they return goes straight back to Pub/Sub.
    /// </summary>
    protected abstract Task<SubscriberClient.Reply> OnMessageReceived(T data, IServiceProvider serviceProvider, CancellationToken cancellationToken);

    internal override async Task<SubscriberClient.Reply> ExecuteOnMessageReceived(PubsubMessage message, CancellationToken cancellationToken)
    {
        T data;
        var deliveryAttempt = message.GetDeliveryAttempt();
        // Counts above the limit are acknowledged without processing: with limit 5, attempt 5
        // still runs and attempt 6 is dropped. A null count skips this check.
        if (deliveryAttempt != null && deliveryAttempt.Value > MaxRetryLimit)
        {
            Logger.LogError($"Maximum attempts ({MaxRetryLimit}) have been executed for this job (Topic: {TopicId}) (Subscription: {SubscriptionId}), ignoring message {message.MessageId}");
            return SubscriberClient.Reply.Ack;
        }

        try
        {
            data = AvroSerializer.Deserialize<T>(message.Data.ToByteArray());
        }
        catch (Exception ex)
        {
            Logger.LogError($"Error on deserializing PubSub message '{message.MessageId}' using Avro with \ntopic '{TopicId}', subscription '{SubscriptionId}', data '{message.Data.ToBase64()}'. Ignoring message.", ex);
            // Acknowledging bytes that cannot be decoded stops Pub/Sub from redelivering them.
            return SubscriberClient.Reply.Ack;
        }

        if (data == null)
        {
            Logger.LogWarning($"Received null message '{message.MessageId}' with topic '{TopicId}', data '{message.Data.ToBase64()}'. Ignoring message.");
            return SubscriberClient.Reply.Ack;
        }



        string dataJson = null;
        try
        {
            // The JSON is only for logging; the converter writes Avro.Schema values as null, and a
            // failure leaves dataJson null without stopping delivery.
            dataJson = JsonConvert.SerializeObject(data, AvroSchemaJsonConverter.Instance);
        }
        catch { }

        // GetValueOrDefault shows 0 when no attempt count is present.
        Logger.LogInformation($"Received PubSub message '{message.MessageId}' with topic '{TopicId}' to subscription '{SubscriptionId}'. Attempt: ({deliveryAttempt.GetValueOrDefault()}/{MaxRetryLimit})."
            , LogParameter.Custom("data", dataJson));

        try
        {
            return await OnMessageReceived(data, ServiceProvider, cancellationToken);
        }
        catch (Exception ex)
        {
            Logger.LogError($@"Error executing message handler for message {message.MessageId} with topic '{TopicId}' to subscription '{SubscriptionId}'.
                Data: '{dataJson}'. ", ex);
            // After a Nack the message comes back, and its next attempt count is checked against
            // MaxRetryLimit above.
            return SubscriberClient.Reply.Nack;
        }
    }
}

/// <summary>
/// Used only for log serialization: each Avro.Schema value is written as null, and reading one
/// yields null.
/// </summary>
internal class AvroSchemaJsonConverter : JsonConverter<Avro.Schema>
{
    public override Avro.Schema ReadJson(JsonReader reader, Type objectType, Avro.Schema existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        return null;
    }

    public override void WriteJson(JsonWriter writer, Avro.Schema value, JsonSerializer serializer)
    {
        writer.WriteNull();
    }

    public static AvroSchemaJsonConverter Instance = new AvroSchemaJsonConverter();
}
