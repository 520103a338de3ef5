/*
 * Builds a MailMessage from an IEmailMessage and sends it over SMTP using the settings given at
 * construction. Recipient strings are split on semicolons, blank entries are dropped, and each
 * remaining address goes to To, CC or Bcc. The body is always marked as HTML. Every client setting
 * and the send itself go through the injected ISmtpClientFactory, and optional settings are
 * applied only when present.
 */
using System.Linq;
using System.Net.Mail;

namespace FENRENOR.Infrastructure.Notification.Email.Smtp;

public class SmtpClientEmailNotification : IEmailNotification
{
    private readonly SmtpClientOptions _options;
    private readonly ISmtpClientFactory _smtpClientFactory;

    public SmtpClientEmailNotification(SmtpClientOptions options, ISmtpClientFactory smtpClientFactory)
    {
        _options = options;
        _smtpClientFactory = smtpClientFactory;
    }

    /// <summary>
    /// Sends the email through SmtpClient.
    /// </summary>
    /// <example>
    /// var emailMessage = new EmailMessage()
    /// {
    ///     From = "sender@mail.example",
    ///     Tos = "recipient.one@mail.example",
    ///     CCs = "recipient.two@mail.example;recipient.three@mail.example",
    ///     BCCs = "recipient.four@mail.example;recipient.five@mail.example",
    ///     Subject = "Subject",
    ///     Body = "Body"
    /// };
    /// </example>
    public async Task<bool> SendAsync(IEmailMessage emailMessage, CancellationToken cancellationToken = default)
    {
        using var mail = new MailMessage()
        {
            From = new MailAddress(emailMessage.From),
        };

        // Example: "a@x;;b@x;" splits into four parts, and the two empty ones are dropped, so two
        // To addresses are added. A null Tos adds none. Entries are not trimmed before they are
        // added.
        emailMessage.Tos
                ?.Split(';')
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList()
                .ForEach(x => mail.To.Add(x));

        emailMessage.CCs
            ?.Split(';')
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList()
            .ForEach(x => mail.CC.Add(x));

        emailMessage.BCCs
            ?.Split(';')
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList()
            .ForEach(x => mail.Bcc.Add(x));

        mail.Subject = emailMessage.Subject;
        mail.Body = emailMessage.Body;
        mail.IsBodyHtml = true;

        // A new client is made and disposed for each send; settings left null keep the SmtpClient
        // defaults.
        using var smtpClient = _smtpClientFactory.Get(_options.Host);
        if (_options.Port.HasValue)
        {
            _smtpClientFactory.SetPort(smtpClient, _options.Port.Value);
        }

        // Credentials are set only when both the name and the password are non-blank; otherwise
        // the client keeps its defaults.
        if (!string.IsNullOrWhiteSpace(_options.UserName) && !string.IsNullOrWhiteSpace(_options.Password))
        {
            _smtpClientFactory.SetCredentials(smtpClient, _options.UserName, _options.Password);
        }

        if (_options.EnableSsl.HasValue)
        {
            _smtpClientFactory.SetEnableSsl(smtpClient, _options.EnableSsl.Value);
        }

        await _smtpClientFactory.SendMailAsync(smtpClient, mail, cancellationToken);

        // The method returns true once the send completes, and a send failure comes out as an
        // exception instead.
        return true;
    }
}
