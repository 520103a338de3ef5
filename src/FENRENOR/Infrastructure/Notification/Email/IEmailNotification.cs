/*
 * Sends one IEmailMessage asynchronously and returns a bool outcome; cancellation is supported.
 */
namespace FENRENOR.Infrastructure.Notification.Email;

public interface IEmailNotification
{
    Task<bool> SendAsync(IEmailMessage emailMessage, CancellationToken cancellationToken = default);
}
