/*
 * Registers an email sender as the IEmailNotification service. AddEmailNotification checks the
 * configured provider and, only when it is SmtpClient, calls AddSmtpClientEmailNotification. That
 * method registers one shared SmtpClientEmailNotification instance, built with a new
 * SmtpClientFactory, as a singleton. Any other provider value registers nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using FENRENOR.Infrastructure.Notification.Email.Smtp;

namespace FENRENOR.Infrastructure.Notification.Email;

public static class EmailNotificationServiceCollectionExtensions
{
    /// <summary>
    /// Register SmtpClient email notification service.
    /// </summary>
    public static IServiceCollection AddSmtpClientEmailNotification(this IServiceCollection services, SmtpClientOptions options)
    {
        services.AddSingleton<IEmailNotification>(new SmtpClientEmailNotification(options, new SmtpClientFactory()));

        return services;
    }

    /// <summary>
    /// Register email notification service
    /// </summary>
    public static IServiceCollection AddEmailNotification(this IServiceCollection services, EmailOptions options)
    {
        if (options.UsedSmtpClient())
        {
            // The null-forgiving operator means SmtpClient settings must be supplied whenever the
            // provider is SmtpClient.
            AddSmtpClientEmailNotification(services, options.SmtpClient!);
        }

        return services;
    }
}
