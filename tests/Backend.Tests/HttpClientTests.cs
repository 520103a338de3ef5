/*
 * Drives the REST and SOAP client base classes against a local ASP.NET Core app. The app echoes
 * each request back as JSON, fails with a status taken from the path, redirects, or answers SOAP.
 * InitializeAsync starts that app for each test and stores the last SOAP request in a field, which
 * the SOAP test reads after each call. EchoClient and QuoteClient only supply a base URL and
 * expose the protected request methods, so the tests observe what the base classes send and how
 * they turn responses, errors and outgoing-call logs into results.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Serialization;
using FENRENOR.Infrastructure.Application.Builders;
using FENRENOR.Infrastructure.Application.MessageObject;
using FENRENOR.Infrastructure.Logging;
using FENRENOR.Infrastructure.Web.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PegasusLoggingService.Business.Abstract;

namespace Backend.Tests;

/// <summary>
/// The JSON the echo endpoint returns, read back as the result of successful REST calls.
/// </summary>
public record Echo(string Method, string Path, string Body, string? ApiKey, string? ContentType);

public class Payload
{
    /// <summary>
    /// JSON names are lowercase, and the expected bodies show that a null Note is left out.
    /// </summary>
    [JsonProperty("name")] public string? Name { get; set; }
    [JsonProperty("note")] public string? Note { get; set; }
}

/// <summary>
/// Supplies fixed JSON for the IJsonBuilder overload of PUT; the indented flag is ignored.
/// </summary>
public class RawJson(string json) : IJsonBuilder
{
    public string ToJson(bool indented) => json;
}

/// <summary>
/// A typed client for the test server, derived as a back-end derives its clients.
/// </summary>
public class EchoClient : RestRequestHandlerBase
{
    private readonly string _baseUrl;

    /// <summary>
    /// No outgoing logger is passed here, so the logging test expects nothing recorded from such a
    /// client even with logging switched on.
    /// </summary>
    public EchoClient(string baseUrl, IConfiguration configuration, ILogService logService)
        : base(new HttpClient(), configuration, logService) => _baseUrl = baseUrl;

    /// <summary>
    /// With an outgoing logger, exchanges are recorded only when LogExternalCommunication is true.
    /// </summary>
    public EchoClient(string baseUrl, IOutgoingCommunicationLogger logger, IConfiguration configuration, ILogService logService)
        : base(new HttpClient(), logger, configuration, logService) => _baseUrl = baseUrl;

    protected override string BaseUrl => _baseUrl;

    /// <summary>
    /// Lets a test choose how an error body becomes a result. Leaving it null keeps the base
    /// class's default error.
    /// </summary>
    public Func<string, MessageResult<Echo>?>? ErrorParser { get; set; }

    /// <summary>
    /// The as-cast yields null when TResponse is not Echo, so other response types fall back to the
    /// default error.
    /// </summary>
    protected override MessageResult<TResponse>? BuildErrorResult<TResponse>(string responseContent) =>
        ErrorParser?.Invoke(responseContent) as MessageResult<TResponse>;

    /// <summary>
    /// Get takes per-request headers; the other methods map one to one onto the protected helpers.
    /// </summary>
    public Task<MessageResult<Echo>> Get(string url, Dictionary<string, string>? headers = null) => GetAsync<Echo>(url, headers);
    public Task<MessageResult<Echo>> GetWith(string url, Payload payload) => GetAsync<Payload, Echo>(url, payload);
    public Task<MessageResult<Echo>> Post(string url) => PostAsync<Echo>(url);
    public Task<MessageResult<Echo>> PostJson(string url, Payload payload) => PostJsonAsync<Payload, Echo>(url, payload);
    public Task<MessageResult<Echo>> PostForm(string url, Payload payload) => PostFormEncodedAsync<Payload, Echo>(url, payload);
    public Task<MessageResult<Echo>> Put(string url, Payload payload) => PutAsync<Payload, Echo>(url, payload);
    public Task<MessageResult<Echo>> Put(string url, IJsonBuilder json) => PutAsync<Echo>(url, json);
    public Task<MessageResult<Echo>> Delete(string url) => DeleteAsync<Echo>(url);
}

/// <summary>
/// No log service is given, and the configuration is empty; the SOAP test runs with both.
/// </summary>
public class QuoteClient(string baseUrl) : SoapClientBase(new HttpClient(), new ConfigurationBuilder().Build(), null!)
{
    protected override string BaseUrl => baseUrl;
}

/// <summary>
/// Euro is written as its Description, EUR. Lira has no description and is written as its number,
/// 2.
/// </summary>
public enum Currency
{
    [Description("EUR")] Euro,
    Lira = 2
}

/// <summary>
/// ElementName is the tag used when no name is given. A property's XmlElement name overrides it, as
/// q:Owner in the body test shows, while the unnamed Backup falls back to q:Account.
/// </summary>
public class Account : BaseSoapRequestObject
{
    public override string ElementName => "q:Account";
    [XmlAttribute] public string? Id { get; set; }
    [XmlText] public string? Number { get; set; }
}

public class GetQuote : BaseSoapRequestObject, ISoapRequest
{
    public override string ElementName => "q:GetQuote";
    public string? Header { get; set; }
    /// <summary>
    /// Adds the q prefix declaration to the envelope element so the q: names inside it resolve.
    /// </summary>
    public List<string> AdditionalEnvelopeNamespaces => ["xmlns:q=\"urn:quotes\""];

    /// <summary>
    /// Broker is never set, and the expected body has no broker attribute, so null attributes are
    /// skipped.
    /// </summary>
    [XmlAttribute("market")] public string? Market { get; set; }
    [XmlAttribute("broker")] public string? Broker { get; set; }
    [XmlElement("q:Symbol")] public string? Symbol { get; set; }
    /// <summary>
    /// No name is given, so the element is the plain property name Currency, without a prefix.
    /// </summary>
    [XmlElement] public Currency Currency { get; set; }
    [XmlElement("q:Settle")] public Currency? Settle { get; set; }
    [XmlElement("q:Owner")] public Account? Account { get; set; }
    [XmlElement] public Account? Backup { get; set; }
    [XmlText] public string? Ignored { get; set; }

    /// <summary>
    /// Writes the object's own XML into a new builder; AppendXmlBody ends each element with a
    /// newline.
    /// </summary>
    public string BuildSoapBody()
    {
        var body = new StringBuilder();
        AppendXmlBody(body);
        return body.ToString();
    }

    /// <summary>
    /// A missing header becomes empty, which the envelope writes as a self-closing Header element.
    /// </summary>
    string ISoapRequest.BuildSoapHeader() => Header ?? "";
}

/// <summary>
/// Matches the SOAP Body's child. The namespace is needed because the server's QuoteResponse
/// declares urn:quotes as its default namespace.
/// </summary>
public class QuoteBody
{
    [XmlElement(Namespace = "urn:quotes")] public QuoteResult? QuoteResponse { get; set; }
}

public class QuoteResult
{
    [XmlElement(Namespace = "urn:quotes")] public decimal Price { get; set; }
}

/// <summary>
/// Keeps the calls in arrival order so tests can index them.
/// </summary>
public class RecordingOutgoingLogger : IOutgoingCommunicationLogger
{
    public List<(HttpRequestMessage Request, HttpResponseMessage? Response, int DurationMs, Exception? Exception, string? Redirect)> Calls { get; } = new();

    public Task Log(HttpRequestMessage request, HttpResponseMessage? response, int durationMs, Exception? exception, string? redirectLocation)
    {
        Calls.Add((request, response, durationMs, exception, redirectLocation));
        return Task.CompletedTask;
    }
}

public class HttpClientTests : IAsyncLifetime
{
    private WebApplication _server = null!;
    /// <summary>
    /// Overwritten by the server handler on every /soap request.
    /// </summary>
    private string _lastSoapRequest = "";
    private readonly RecordingLoggerProvider _log = new();

    public async Task InitializeAsync()
    {
        _server = await TestWeb.StartAsync(app => app.Run(async context =>
        {
            var request = context.Request;
            // Read on every route so the echo can report it; it is empty for bodyless calls.
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            if (request.Path.StartsWithSegments("/fail"))
            {
                // Splitting "/fail/404" on '/' gives "", "fail", "404", so index 2 is the status.
                context.Response.StatusCode = int.Parse(request.Path.Value!.Split('/')[2]);
                await context.Response.WriteAsync("raw failure");
            }
            else if (request.Path == "/moved")
            {
                // A relative location, which the logging test expects to see recorded as an
                // absolute URL.
                context.Response.Redirect("/landed");
            }
            else if (request.Path == "/soap")
            {
                _lastSoapRequest = $"{request.ContentType}\n{body}";
                // Any body without q:GetQuote gets status 500 with the same envelope, which the
                // AccountRequest call must surface as an exception.
                context.Response.StatusCode = body.Contains("q:GetQuote") ? 200 : 500;
                context.Response.ContentType = "text/xml";
                await context.Response.WriteAsync("<env:Envelope xmlns:env=\"http://schemas.xmlsoap.org/soap/envelope/\"><env:Header/><env:Body>" +
                    "<QuoteResponse xmlns=\"urn:quotes\"><Price>12.5</Price></QuoteResponse></env:Body></env:Envelope>");
            }
            else
            {
                // The API key and content type are null when the request has none.
                await context.Response.WriteAsJsonAsync(new Echo(request.Method, request.Path, body, request.Headers["X-Api-Key"], request.ContentType));
            }
        }));
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>
    /// Builds a separate provider per call, all writing into the same _log, so warnings from any
    /// client can be asserted.
    /// </summary>
    private ILogService LogService() =>
        _log.AddTo(new ServiceCollection()).BuildServiceProvider().GetRequiredService<ILogService<EchoClient>>();

    /// <summary>
    /// Only LogExternalCommunication is set, as the text True or False.
    /// </summary>
    private static IConfiguration Settings(bool logExternal) => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["LogExternalCommunication"] = logExternal.ToString() }).Build();

    [Fact]
    public async Task RestCalls_SendMethodPathHeadersAndBody()
    {
        var client = new EchoClient(_server.Address(), Settings(false), LogService());
        var payload = new Payload { Name = "Ada", Note = null };

        // A path without a leading slash still resolves under the base URL, as the echoed
        // /orders/1 shows.
        var get = await client.Get("orders/1", new Dictionary<string, string> { ["X-Api-Key"] = "k1" });
        var results = new[]
        {
            await client.GetWith("/orders", payload),
            await client.Post("/orders"),
            await client.PostJson("orders", payload),
            await client.PostForm("orders", new Payload { Name = "Ada L", Note = "" }),
            await client.Put("orders/1", payload),
            await client.Put("orders/1", new RawJson("{\"raw\":true}")),
            await client.Delete("/orders/1")
        };

        Assert.True(get.IsSuccess);
        Assert.Equal(new Echo("GET", "/orders/1", "", "k1", null), get.ResultObject);
        Assert.All(results, r => Assert.True(r.IsSuccess));
        // GET with a payload sends it as a JSON body. Bodyless POST and DELETE echo an empty body
        // and no content type, hence the double space. The form post encodes the space as '+' and
        // drops the empty Note.
        Assert.Equal(new[]
        {
            "GET /orders {\"name\":\"Ada\"} application/json; charset=utf-8",
            "POST /orders  ",
            "POST /orders {\"name\":\"Ada\"} application/json; charset=utf-8",
            "POST /orders name=Ada+L application/x-www-form-urlencoded",
            "PUT /orders/1 {\"name\":\"Ada\"} application/json; charset=utf-8",
            "PUT /orders/1 {\"raw\":true} application/json; charset=utf-8",
            "DELETE /orders/1  "
        }, results.Select(r => $"{r.ResultObject!.Method} {r.ResultObject.Path} {r.ResultObject.Body} {r.ResultObject.ContentType}"));
    }

    [Fact]
    public async Task RestErrors_CarryTheStatusAndRawBody()
    {
        var client = new EchoClient(_server.Address(), Settings(false), LogService());

        // Without an ErrorParser, the text is the status name, the key is its kebab-case form, and
        // the raw body becomes DebugMessage.
        var notFound = await client.Get("fail/404");
        var badRequest = await client.Post("fail/400");
        // The parsed text is used, but the result still carries TransientError rather than the
        // parser's NO_ERROR.
        client.ErrorParser = body => new MessageResult<Echo>(LocalizedMessage.Create("parsed", "parsed"), body, ErrorCode.NO_ERROR);
        var parsed = await client.Delete("fail/503");
        // A parser that throws falls back to the default, status-based message.
        client.ErrorParser = _ => throw new FormatException();
        var fallback = await client.Delete("fail/409");

        Assert.False(notFound.IsSuccess);
        Assert.Equal((ErrorCode.TransientError, "NotFound", "not-found", "raw failure"),
            (notFound.ErrorCode, notFound.Message!.Text, notFound.Message.Key, notFound.DebugMessage));
        Assert.Equal((ErrorCode.TransientError, "bad-request"), (badRequest.ErrorCode, badRequest.Message!.Key));
        Assert.Equal((ErrorCode.TransientError, "parsed", "raw failure"), (parsed.ErrorCode, parsed.Message!.Text, parsed.DebugMessage));
        Assert.Equal((ErrorCode.TransientError, "Conflict"), (fallback.ErrorCode, fallback.Message!.Text));
    }

    [Fact]
    public async Task OutgoingLogging_LogsEachExchangeWhenSwitchedOn()
    {
        var logger = new RecordingOutgoingLogger();
        var client = new EchoClient(_server.Address(), logger, Settings(true), LogService());

        await client.Get("orders");
        await client.Get("moved");
        await client.PostJson("fail/502", new Payload { Name = "Ada" });
        // Binding port 0 gets a free port from the OS; stopping the listener leaves nothing there,
        // so the connection fails.
        var closedPort = new TcpListener(IPAddress.Loopback, 0);
        closedPort.Start();
        var unreachable = $"http://127.0.0.1:{((IPEndPoint)closedPort.LocalEndpoint).Port}";
        closedPort.Stop();
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            new EchoClient(unreachable, logger, Settings(true), LogService()).Get("orders"));
        // Neither of these two clients records anything: one has logging off and the other has no
        // logger, so the count stays at 4.
        await new EchoClient(_server.Address(), logger, Settings(false), LogService()).Get("orders");
        await new EchoClient(_server.Address(), Settings(true), LogService()).Get("orders");

        Assert.Equal(4, logger.Calls.Count);
        Assert.Equal((HttpStatusCode.OK, null), (logger.Calls[0].Response!.StatusCode, logger.Calls[0].Redirect));
        Assert.True(logger.Calls[0].DurationMs >= 0);
        Assert.EndsWith("/orders", logger.Calls[0].Request.RequestUri!.ToString());
        // The second call's redirect is recorded as an absolute URL on this server.
        Assert.Equal($"{_server.Address()}/landed", logger.Calls[1].Redirect);
        Assert.Equal(HttpStatusCode.BadGateway, logger.Calls[2].Response!.StatusCode);
        // The 502 also reaches the log service as a warning that includes the request body.
        Assert.True(_log.Contains(LogLevel.Warning, "BadGateway(502) response from"));
        Assert.True(_log.Contains(LogLevel.Warning, "Request Content: {\"name\":\"Ada\"}"));
        // The failed connection is recorded with no response, only its exception.
        Assert.Null(logger.Calls[3].Response);
        Assert.IsType<HttpRequestException>(logger.Calls[3].Exception);
    }

    [Fact]
    public async Task SoapRequest_PostsTheEnvelopeAndReadsTheResponse()
    {
        var client = new QuoteClient(_server.Address());

        // Paths with and without a leading slash both reach /soap.
        var response = await client.Request<SoapEnvelopeResponse<QuoteBody>, GetQuote>("/soap", new GetQuote { Symbol = "ACME" });
        // Copied now because the second call overwrites the field.
        var withoutHeader = _lastSoapRequest;
        await client.Request<SoapEnvelopeResponse<QuoteBody>, GetQuote>("soap", new GetQuote { Header = "<q:Auth>t</q:Auth>" });

        Assert.Equal(12.5m, response.Body.QuoteResponse!.Price);
        // The envelope declares the SOAP namespace plus the request's extra namespace and is
        // posted as text/xml in UTF-8.
        Assert.StartsWith("text/xml; charset=utf-8\n<env:Envelope xmlns:env=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:q=\"urn:quotes\">", withoutHeader);
        Assert.Contains("<env:Header/>\n<env:Body>\n<q:GetQuote>\n<q:Symbol>ACME</q:Symbol>", withoutHeader);
        Assert.Contains("<env:Header>\n<q:Auth>t</q:Auth>\n</env:Header>", _lastSoapRequest);
        // AccountRequest's body lacks q:GetQuote, so the server answers 500 and Request throws
        // instead of parsing the envelope.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            client.Request<SoapEnvelopeResponse<QuoteBody>, AccountRequest>("soap", new AccountRequest()));
    }

    [Fact]
    public void AppendXmlBody_WritesAttributesElementsAndText()
    {
        var body = new StringBuilder();
        var account = new StringBuilder();

        // The attribute value A&B and the element text <X> must come out XML-escaped.
        new GetQuote
        {
            Market = "A&B", Symbol = "<X>", Currency = Currency.Euro, Settle = Currency.Lira,
            Account = new Account { Id = "7", Number = "TR-1" }, Backup = new Account { Number = "TR-3" }, Ignored = "text"
        }.AppendXmlBody(body);
        // On its own, an Account uses its ElementName and writes no Id attribute, because Id is
        // null.
        new Account { Number = "TR-2" }.AppendXmlBody(account);

        Assert.Equal("<q:GetQuote market=\"A&amp;B\">\n<q:Symbol>&lt;X&gt;</q:Symbol>\n<Currency>EUR</Currency>\n<q:Settle>2</q:Settle>\n" +
            "<q:Owner Id=\"7\">TR-1</q:Owner>\n<q:Account>TR-3</q:Account>\n</q:GetQuote>\n", body.ToString());
        Assert.Equal("<q:Account>TR-2</q:Account>\n", account.ToString());
    }
}

/// <summary>
/// Has no extra namespaces and implements no BuildSoapHeader, so the interface's default
/// implementation supplies the header.
/// </summary>
public class AccountRequest : ISoapRequest
{
    public List<string> AdditionalEnvelopeNamespaces => [];
    public string BuildSoapBody() => "<q:Other/>";
}
