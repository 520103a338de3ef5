/*
 * Holds SMTP connection settings; a null Port, UserName, Password or EnableSsl leaves that client
 * default unchanged.
 */
namespace FENRENOR.Infrastructure.Notification.Email.Smtp;
public class SmtpClientOptions
{
    public string Host { get; set; }

    public int? Port { get; set; }

    public string? UserName { get; set; }

    public string? Password { get; set; }

    public bool? EnableSsl { get; set; }
}
