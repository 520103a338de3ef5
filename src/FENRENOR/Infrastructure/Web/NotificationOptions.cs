/*
 * Sender and recipient addresses for notification mail, as plain strings.
 */
namespace FENRENOR.Infrastructure.Web;

public class NotificationOptions
{
    public string MailFrom { get; set; }
    public string MailTo { get; set; }
}
