/*
 * Holds the provider name and the SMTP settings; the Used methods compare Provider with exact,
 * case-sensitive strings.
 */
using FENRENOR.Infrastructure.Notification.Email.Smtp;

namespace FENRENOR.Infrastructure.Notification.Email;

public class EmailOptions
{
    public string Provider { get; set; }

    public SmtpClientOptions? SmtpClient { get; set; }

    public bool UsedFake()
    {
        return Provider == "Fake";
    }

    public bool UsedSmtpClient()
    {
        return Provider == "SmtpClient";
    }
}
