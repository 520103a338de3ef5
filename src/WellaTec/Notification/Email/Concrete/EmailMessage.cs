/*
 * Data for one outgoing email: sender, recipient lists, subject, HTML body and attachments.
 * Disposing it disposes each attachment and, through them, their streams.
 */
namespace WellaTec.Notification.Email.Concrete;

public class EmailMessage : IDisposable
{
    public string From { get; set; }
    public List<string> Tos { get; set; }
    public List<string> CCs { get; set; }
    public List<string> BCCs { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    public List<EmailAttachment> Attachments { get; set; }

    public void Dispose()
    {
        if (Attachments != null)
        {
            foreach (var item in Attachments)
            {
                item.Dispose();
            }
        }
    }
}
