/*
 * Holds one attachment's content type, file name and stream; disposing it disposes the stream, if
 * one is set.
 */
namespace WellaTec.Notification.Email.Concrete
{
    public class EmailAttachment : IDisposable
    {
        public string ContentType { get; set; }
        public string FileName { get; set; }
        public Stream Content { get; set; }
        public void Dispose()
        {
            Content?.Dispose();
        }
    }
}
