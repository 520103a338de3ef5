/*
 * Tests two email senders against a real SMTP server, aiosmtpd, started as a Python process on a
 * free loopback port. The server writes each message it receives into a temporary Maildir. Through
 * IAsyncLifetime, the server is started and awaited before each test and killed after it. Each
 * test sends through a sender built from dependency injection, then loads the stored message with
 * MimeKit. The test then checks the headers, the envelope recipients, the body and any
 * attachments. MailMessage supplies the address lists as single delimited strings for the first
 * sender.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using FENRENOR.Infrastructure.Application;
using FENRENOR.Infrastructure.Notification.Email;
using FENRENOR.Infrastructure.Notification.Email.Smtp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MimeKit;
using WellaTec.Notification.Email.Concrete;

namespace Backend.Tests;

/// <summary>
/// Address fields are single strings; the test passes semicolon-separated lists, blanks and
/// trailing separators included.
/// </summary>
public class MailMessage : IEmailMessage
{
    public string From { get; init; } = "";
    public string? Tos { get; init; }
    public string? CCs { get; init; }
    public string? BCCs { get; init; }
    public string Subject { get; init; } = "";
    public string Body { get; init; } = "";
}

/// <summary>
/// Debian's aiosmtpd on 127.0.0.1, storing each message it receives in a Maildir.
/// </summary>
public class EmailTests : IAsyncLifetime
{
    private readonly string _maildir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "maildir");
    private readonly int _port = FreePort();
    private Process _server = null!;

    /// <summary>
    /// Binds port 0 so the operating system picks a free loopback port, then releases it for
    /// aiosmtpd to listen on.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async Task InitializeAsync()
    {
        // The Mailbox handler stores every received message in the Maildir given as the last
        // argument.
        _server = Process.Start("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.1:{_port} -c aiosmtpd.handlers.Mailbox {_maildir}");
        // Polls every 100 ms until the server accepts a connection; once attempt reaches 100 the
        // filter no longer catches, so after about ten seconds the SocketException fails the test.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, _port);
                return;
            }
            catch (SocketException) when (attempt < 100)
            {
                await Task.Delay(100);
            }
        }
    }

    public Task DisposeAsync()
    {
        _server.Kill();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Single throws unless exactly one message has arrived, so a test must read its message before
    /// sending another.
    /// </summary>
    private MimeMessage Received() => MimeMessage.Load(Directory.GetFiles(Path.Combine(_maildir, "new")).Single());

    [Fact]
    public async Task SmtpClientSender_DeliversToEveryAddress()
    {
        var options = new EmailOptions { Provider = "SmtpClient", SmtpClient = new() { Host = "127.0.0.1", Port = _port } };
        var sender = new ServiceCollection().AddEmailNotification(options).BuildServiceProvider()
            .GetRequiredService<IEmailNotification>();

        var sent = await sender.SendAsync(new MailMessage
        {
            From = "shop@mail.example", Tos = "ada@mail.example;bob@mail.example;", CCs = "cem@mail.example; ;",
            BCCs = "dee@mail.example", Subject = "Order 7", Body = "<b>Thanks</b>"
        });

        var message = Received();
        Assert.True(sent);
        Assert.Equal("shop@mail.example", message.From.Mailboxes.Single().Address);
        Assert.Equal(new[] { "ada@mail.example", "bob@mail.example" }, message.To.Mailboxes.Select(m => m.Address));
        Assert.Equal("cem@mail.example", message.Cc.Mailboxes.Single().Address);
        // The BCC address gets no header, yet it still receives the message, as X-RcptTo shows.
        Assert.Empty(message.Bcc);
        // X-RcptTo, written by the server, lists the envelope recipients; with this sender the
        // order is To, then BCC, then CC.
        Assert.Equal("ada@mail.example, bob@mail.example, dee@mail.example, cem@mail.example", message.Headers["X-RcptTo"]);
        Assert.Equal(("Order 7", "<b>Thanks</b>"), (message.Subject, message.HtmlBody.Trim()));
        // An unknown provider name registers no service at all.
        Assert.Empty(new ServiceCollection().AddEmailNotification(new EmailOptions { Provider = "Fake" }));
    }

    [Fact]
    public async Task MailKitSender_DeliversWithAttachmentsAndLogs()
    {
        var log = new RecordingLoggerProvider();
        var sender = log.AddTo(new ServiceCollection()).AddEmailNotification().BuildServiceProvider()
            .GetRequiredService<WellaTec.Notification.Email.IEmailNotification>();
        using var email = new EmailMessage
        {
            From = "shop@mail.example", Tos = ["ada@mail.example"], CCs = ["", " cem@mail.example "], BCCs = [" ", "dee@mail.example"],
            Subject = "Invoice", Body = "<p>Attached</p>",
            Attachments = [new EmailAttachment { FileName = "invoice.pdf", ContentType = "application/pdf", Content = new MemoryStream("%PDF-1"u8.ToArray()) }]
        };

        // The SMTP settings are passed with each call rather than taken from the service
        // registration.
        var sent = await sender.SendAsync(email, new WellaTec.Notification.Email.Concrete.SmtpClientOptions { Host = "127.0.0.1", Port = _port });

        // Read before the next send, because Received expects exactly one stored message.
        var message = Received();
        using var plain = new EmailMessage { From = "shop@mail.example", Tos = ["bob@mail.example"], Subject = "" };
        await sender.SendAsync(plain, new() { Host = "127.0.0.1", Port = _port });
        // With UseTls set, this sender must throw NotSupportedException against the plain local
        // server.
        await Assert.ThrowsAsync<NotSupportedException>(() => sender.SendAsync(plain, new() { Host = "127.0.0.1", Port = _port, UseTls = true }));
        var attachment = (MimePart)message.Attachments.Single();
        using var content = new MemoryStream();
        await attachment.Content.DecodeToAsync(content);
        Assert.True(sent);
        Assert.Equal(("shop@mail.example", "shop@mail.example"), (message.From.Mailboxes.Single().Address, message.Sender.Address));
        Assert.Equal("ada@mail.example", message.To.Mailboxes.Single().Address);
        Assert.Equal("cem@mail.example", message.Cc.Mailboxes.Single().Address);
        // Here the envelope order is To, then CC, then BCC, unlike the first sender.
        Assert.Equal("ada@mail.example, cem@mail.example, dee@mail.example", message.Headers["X-RcptTo"]);
        Assert.DoesNotContain("dee@", message.Headers.ToString());
        Assert.Equal(("Invoice", "<p>Attached</p>"), (message.Subject, message.HtmlBody));
        // The attachment content is decoded from its transfer encoding before its bytes are
        // compared.
        Assert.Equal(("invoice.pdf", "application/pdf", "%PDF-1"), (attachment.FileName, attachment.ContentType.MimeType, System.Text.Encoding.ASCII.GetString(content.ToArray())));
        Assert.True(log.Contains(LogLevel.Information, "Email sent from 'shop@mail.example' to 'ada@mail.example' with 1 attachments"));
        // The second send, without attachments, must be logged as well, with a count of 0.
        Assert.True(log.Contains(LogLevel.Information, "to 'bob@mail.example' with 0 attachments"));
    }
}
