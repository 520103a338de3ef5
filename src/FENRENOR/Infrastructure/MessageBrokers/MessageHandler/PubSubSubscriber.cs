/*
 * Validates the arguments, builds a handler of type T, wires it from the service provider and
 * starts the subscription on a background task. Subscribe returns at once, and exceptions from
 * that task do not reach the caller. maxDeliveryAttempts goes both to the handler's MaxRetryLimit
 * and to the Pub/Sub service, so the handler's drop check follows the subscription setting.
 */
using Microsoft.Extensions.DependencyInjection;
using PegasusLoggingService.Business.Abstract;
using FENRENOR.Infrastructure.MessageBrokers.Abstract;
using System;
using System.Threading.Tasks;

namespace FENRENOR.Infrastructure.MessageBrokers.MessageHandler;

public static class PubSubSubscriber
{
    public static void Subscribe<T>(IServiceProvider serviceProvider
            , string topicId
            , string subscriptionId
            , int acknowledgeDeadlineSecs = 30
            , int maxDeliveryAttempts = 5
    ) where T : BasePubSubMessageHandler, new()
    {
        if (serviceProvider == null)
        {
            throw new ArgumentNullException(nameof(serviceProvider));
        }
        // Empty ids also raise ArgumentNullException.
        if (String.IsNullOrEmpty(topicId))
        {
            throw new ArgumentNullException(nameof(topicId));
        }
        if (String.IsNullOrEmpty(subscriptionId))
        {
            throw new ArgumentNullException(nameof(subscriptionId));
        }

        var subscriber = new T
        {
            ServiceProvider = serviceProvider,
            Logger = serviceProvider.GetRequiredService<ILogService<T>>(),
            TopicId = topicId,
            SubscriptionId = subscriptionId,
            MaxRetryLimit = maxDeliveryAttempts
        };

        var pubSubService = serviceProvider.GetRequiredService<IGooglePubSubService>();
         
        Task.Run(async () => await BackgroundThreadFunction());

        async Task BackgroundThreadFunction()
        {
            await pubSubService.Subscribe(topicId, subscriptionId, subscriber.ExecuteOnMessageReceived, acknowledgeDeadlineSecs, maxDeliveryAttempts);
        }
    }
}
