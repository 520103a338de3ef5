/*
 * Builds a MimeKit message from an EmailMessage and sends it over SMTP with MailKit, using the
 * given connection options. Recipients are parsed into To, Cc and Bcc. The body is HTML, and
 * attachments are added as base64 MIME parts. The method connects, optionally authenticates and
 * sends. Once sending ends, whether it succeeded or failed, it disconnects. A send failure is
 * logged and rethrown; a success is logged and returns true.
 */
using MailKit.Net.Smtp;
using MimeKit;
using PegasusLoggingService.Business.Abstract;
using FENRENOR.Infrastructure.Notification.Email;

namespace WellaTec.Notification.Email.Concrete;

public class EmailNotification : IEmailNotification
{
    private readonly ILogService<EmailNotification> _logService;

    public EmailNotification(ILogService<EmailNotification> logService)
    {
        _logService = logService;
    }

    public async Task<bool> SendAsync(
        EmailMessage emailMessage, 
        SmtpClientOptions options, 
        CancellationToken cancellationToken = default)
    {
        using MimeMessage mail = new MimeMessage();
        // From serves as both display name and address, and also fills the Sender header.
        mail.From.Add(new MailboxAddress(emailMessage.From, emailMessage.From));
        mail.Sender = new MailboxAddress(emailMessage.From, emailMessage.From);

        mail.Subject = emailMessage.Subject;

        // Tos must be non-null. Its entries are parsed as given, without the blank filtering and
        // trimming applied to CCs and BCCs below, and an address that cannot be parsed throws.
        foreach (string mailAddress in emailMessage.Tos)
        {
            mail.To.Add(MailboxAddress.Parse(mailAddress));
        }

        if (emailMessage.BCCs != null)
        {
            foreach (string mailAddress in emailMessage.BCCs.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                mail.Bcc.Add(MailboxAddress.Parse(mailAddress.Trim()));
            }
        }

        if (emailMessage.CCs != null)
        {
            foreach (string mailAddress in emailMessage.CCs.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                mail.Cc.Add(MailboxAddress.Parse(mailAddress.Trim()));
            }
        }

        var body = new BodyBuilder();
        body.HtmlBody = emailMessage.Body;

        if (emailMessage.Attachments != null && emailMessage.Attachments.Any())
        {
            foreach (var item in emailMessage.Attachments)
            {
                // MimeContent reads from the attachment's stream when the message is written, so
                // each stream must stay readable until sending ends.
                var attachment = new MimePart(item.ContentType)
                {
                    Content = new MimeContent(item.Content),
                    ContentDisposition = new ContentDisposition("attachment"),
                    ContentTransferEncoding = ContentEncoding.Base64,
                    FileName = item.FileName
                };

                body.Attachments.Add(attachment);
            }
        }

        // Yields the HTML part alone, or a multipart/mixed body when attachments were added.
        mail.Body = body.ToMessageBody();

        using SmtpClient smtp = new SmtpClient();

        // SSL takes precedence over TLS. TLS requires STARTTLS, so a server without it makes the
        // connect throw. If neither flag is set, the connection is not encrypted.
        if (options.UseSsl)
        {
            await smtp.ConnectAsync(options.Host, options.Port, MailKit.Security.SecureSocketOptions.SslOnConnect, cancellationToken);
        } else if (options.UseTls)
        {
            await smtp.ConnectAsync(options.Host, options.Port, MailKit.Security.SecureSocketOptions.StartTls, cancellationToken);
        }
        else
        {
            await smtp.ConnectAsync(options.Host, options.Port, MailKit.Security.SecureSocketOptions.None, cancellationToken);
        }

        // Connect and authentication sit outside the try, so their errors propagate without the
        // error log below.
        if (options.IsAuthenticate)
        {
            await smtp.AuthenticateAsync(options.UserName, options.Password, cancellationToken);
        }

        try
        {
            await smtp.SendAsync(mail, cancellationToken);
        }
        catch (Exception ex)
        {
            _logService.LogError(
                message: $"Error on sending email from '{emailMessage.From}' to '{string.Join(',', emailMessage.Tos)}'",
                exception: ex);

            throw;
        }
        finally
        {
            // Passing true sends QUIT before closing the connection.
            await smtp.DisconnectAsync(true, cancellationToken);
        }

        _logService.LogInformation(
            message: $"Email sent from '{emailMessage.From}' to '{string.Join(',', emailMessage.Tos)}' with {emailMessage.Attachments?.Count ?? 0} attachments");

        // Failures throw rather than return false, so a completed call always yields true.
        return true;
    }
}
