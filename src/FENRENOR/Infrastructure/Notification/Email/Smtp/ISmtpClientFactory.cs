/*
 * Exposes each SmtpClient step (creation, port, credentials, SSL and send) as a method, so
 * SmtpClientEmailNotification does all client work through this interface.
 */
using System.Net.Mail;

namespace FENRENOR.Infrastructure.Notification.Email.Smtp;

public interface ISmtpClientFactory
{
    SmtpClient Get(string host);

    void SetPort(SmtpClient smtpClient, int port);

    void SetCredentials(SmtpClient smtpClient, string userName, string password);

    void SetEnableSsl(SmtpClient smtpClient, bool enableSsl);

    Task SendMailAsync(SmtpClient smtpClient, MailMessage mailMessage, CancellationToken cancellationToken = default);
}
