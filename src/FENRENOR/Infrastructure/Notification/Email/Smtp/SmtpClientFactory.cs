/*
 * Implements ISmtpClientFactory directly on System.Net.Mail SmtpClient. Get creates a client for
 * the host, the Set methods assign its Port, Credentials and EnableSsl, and SendMailAsync passes
 * the message and cancellation token to the client's own asynchronous send.
 */
using System.Net;
using System.Net.Mail;

namespace FENRENOR.Infrastructure.Notification.Email.Smtp;

public class SmtpClientFactory : ISmtpClientFactory
{
    public SmtpClient Get(string host)
    {
        return new SmtpClient(host);
    }

    public void SetPort(SmtpClient smtpClient, int port)
    {
        smtpClient.Port = port;
    }

    public void SetCredentials(SmtpClient smtpClient, string userName, string password)
    {
        smtpClient.Credentials = new NetworkCredential(userName, password);
    }

    public void SetEnableSsl(SmtpClient smtpClient, bool enableSsl)
    {
        smtpClient.EnableSsl = enableSsl;
    }

    public async Task SendMailAsync(SmtpClient smtpClient, MailMessage mailMessage, CancellationToken cancellationToken)
    {
        await smtpClient.SendMailAsync(mailMessage, cancellationToken);
    }
}
