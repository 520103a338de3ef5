/*
 * Base for outbound HTTP clients: subclasses supply BaseUrl and call ExecuteRequest with a
 * relative path. Without an outgoing communication logger, or with the LogExternalCommunication
 * setting false, the request is simply sent and its result returned. Otherwise the call is timed
 * and logged whether it succeeds or throws, and a non-success response is also written to the log
 * service as a warning with both bodies.
 */
namespace FENRENOR.Infrastructure.Web.Http;

using global::FENRENOR.Infrastructure.Logging;
using global::PegasusLoggingService.Business.Abstract;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

public abstract class HttpHandlerBase
{
    private readonly HttpClient _httpClient;
    private readonly IOutgoingCommunicationLogger _communicationLogger;
    private readonly IConfiguration _configuration;
    private readonly ILogService _logService;

    protected abstract string BaseUrl { get; }

    /// <summary>
    /// Without a communication logger, ExecuteRequest always takes the unlogged path.
    /// </summary>
    protected HttpHandlerBase(HttpClient httpClient, IConfiguration configuration, ILogService logService)
    {
        _httpClient = httpClient;
        _configuration = configuration;
        _logService = logService;
    }

    protected HttpHandlerBase(HttpClient httpClient, IOutgoingCommunicationLogger communicationLogger, IConfiguration configuration, ILogService logService)
    {
        _httpClient = httpClient;
        _communicationLogger = communicationLogger;
        _configuration = configuration;
        _logService = logService;
    }

    protected async Task<HttpResponseMessage> ExecuteRequest(string url, HttpMethod httpMethod, HttpContent content, Dictionary<string, string> headers)
    {
        // Ensures a slash between BaseUrl and the path; for example, "orders" becomes "/orders".
        url = url.StartsWith('/') ? url : "/" + url;
        var uri = new Uri(BaseUrl + url);
        var httpRequestMessage = new HttpRequestMessage(httpMethod, uri)
        {
            Content = content,
        };

        if (headers?.Any() == true)
        {
            // Headers go on the client's defaults, not on the message, so a non-empty dictionary
            // replaces every default header for later requests on this client as well; a null or
            // empty dictionary leaves them as they are.
            _httpClient.DefaultRequestHeaders.Clear();
            foreach (var header in headers)
            {
                _httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
            }
        }

        if (_communicationLogger == null || !_configuration.GetValue<bool>("LogExternalCommunication"))
        {
            return await _httpClient.SendAsync(httpRequestMessage);
        }

        var timer = new Stopwatch();
        Exception exception = null;
        HttpResponseMessage response = null;
        string redirectLocation = null;
        try
        {
            timer.Start();
            response = await _httpClient.SendAsync(httpRequestMessage);

            // A final request URI that differs from the one built here is recorded as the redirect
            // target.
            if (response?.RequestMessage?.RequestUri != null && uri != response.RequestMessage.RequestUri)
            {
                redirectLocation = response.RequestMessage.RequestUri.ToString();
            }
        }
        catch(Exception ex)
        {
            exception = ex;
        }
        finally
        {
            timer.Stop();

            // Logging runs in finally so failed sends are recorded too, with a null response and
            // the exception.
            await _communicationLogger.Log(httpRequestMessage, response, (int)timer.ElapsedMilliseconds, exception, redirectLocation);
        }

        if(exception != null)
        {
            // The send exception is rethrown only after it has been logged.
            throw exception;
        }

        // A non-success status does not throw; the response is still returned after the warning.
        if (!response.IsSuccessStatusCode)
        {
            var responseContent = await response.Content.ReadAsStringAsync();
            var requestContentRaw = content is null ? "N/A" : await content.ReadAsStringAsync();

            _logService.LogWarning(
                $"{response.StatusCode}({(int)response.StatusCode}) response from {BaseUrl}{url} " +
                $"{Environment.NewLine}Request Content: {requestContentRaw} " +
                $"{Environment.NewLine}Response Content: {responseContent}");
        }

        return response;
    }
}
