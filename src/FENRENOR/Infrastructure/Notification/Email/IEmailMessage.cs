namespace FENRENOR.Infrastructure.Notification.Email;

/// <summary>
/// Tos, CCs and BCCs each hold ';'-separated addresses.
/// </summary>
public interface IEmailMessage
{
    string From { get; }
    string? Tos { get; }
    string? CCs { get; }
    string? BCCs { get; }
    string Subject { get; }
    string Body { get; }
}
