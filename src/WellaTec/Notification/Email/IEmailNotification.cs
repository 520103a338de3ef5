using WellaTec.Notification.Email.Concrete;

namespace WellaTec.Notification.Email;

/// <summary>
/// Sends an EmailMessage, with its attachments, through the SMTP server the options name.
/// </summary>
public interface IEmailNotification
{
    Task<bool> SendAsync(EmailMessage emailMessage, SmtpClientOptions options, CancellationToken cancellationToken = default);
}
