namespace WellaTec.Notification.Email.Concrete
{
    /// <summary>
    /// Connection settings for one SMTP server. UseSsl connects with SSL at once. UseTls upgrades
    /// with STARTTLS and fails if the server does not offer it.
    /// </summary>
    public class SmtpClientOptions
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public bool UseSsl { get; set; }
        public bool UseTls { get; set; }
        public bool IsAuthenticate { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
