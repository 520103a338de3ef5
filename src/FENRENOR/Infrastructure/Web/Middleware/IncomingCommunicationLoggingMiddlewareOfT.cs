/*
 * Generic variant of the incoming communication logging middleware, whose log ids are of type T
 * and come from IIncomingCommunicationLogger<T>. Besides the LogIncomingCommunication switch, an
 * optional filter decides per request whether to log. For a logged request, the body is buffered
 * and recorded before the pipeline runs (skipped if its declared length is over 30,000 bytes),
 * then rewound. The response is captured in a memory stream, logged with the downstream time, and
 * copied back to the original stream in finally.
 */
namespace FENRENOR.Infrastructure.Web.Middleware;

using global::FENRENOR.Infrastructure.Identity;
using global::WellaTec.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

internal class IncomingCommunicationLoggingMiddleware<T>
{
    private static readonly Microsoft.IO.RecyclableMemoryStreamManager _recyclableMemoryStreamManager = new Microsoft.IO.RecyclableMemoryStreamManager();

    private readonly RequestDelegate _next;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Null when the two-argument constructor is used, in which case every request is logged while
    /// logging is enabled.
    /// </summary>
    private readonly Func<HttpContext, bool> _filter;
    private readonly int _requestBodyLimitInBytes = 30_000;

    public IncomingCommunicationLoggingMiddleware(RequestDelegate next, IConfiguration configuration)
    {
        _next = next;
        _configuration = configuration;
    }

    public IncomingCommunicationLoggingMiddleware(RequestDelegate next, IConfiguration configuration, Func<HttpContext, bool> filter) : this(next, configuration)
    {
        _filter = filter;
    }

    public async Task Invoke(HttpContext context, IIncomingCommunicationLogger<T> logger, IPrincipalProvider principalProvider)
    {
        var enabled = _configuration.GetValue<bool>("LogIncomingCommunication", false);
        if (!enabled || logger == null)
        {
            await _next(context);
            return;
        }

        // A filter returning false skips logging and the stream swap for that request.
        if (_filter != null && !_filter(context))
        {
            await _next(context);
            return;
        }

        var originalBody = context.Response.Body;
        using var newBody = new MemoryStream();
        context.Response.Body = newBody;

        // default(T) means "not logged", so a LogRequest that returns the default value, for
        // example 0 for int, also suppresses the response log.
        var logId = default(T);
        var timer = new Stopwatch();
        try
        {
            context.Request.EnableBuffering();
            await using var requestStream = _recyclableMemoryStreamManager.GetStream();

            string requestBody;
            if (context.Request.ContentLength > _requestBodyLimitInBytes)
            {
                requestBody = $"Ignored (larger than {_requestBodyLimitInBytes} bytes)";
            }
            else if (context.Request.HasFormContentType)
            {
                requestBody = "Ignored FormContentType";
            }
            else
            {
                await context.Request.Body.CopyToAsync(requestStream);
                requestBody = ReadStreamInChunks(requestStream);
            }

            logId = await logger.LogRequest(
                    context.Request.Host.ToString(),
                    context.Request.Method,
                    context.Request.Path,
                    context.Request.QueryString.ToString(),
                    context.Request.HttpContext.Connection.RemoteIpAddress?.ToString(),
                    requestBody);

            // Rewind so downstream handlers see the whole request body.
            context.Request.Body.Position = 0;

            timer.Start();
            await _next(context);
        }
        finally
        {
            if (!EqualityComparer<T>.Default.Equals(logId, default))
            {
                timer.Stop();
                newBody.Seek(0, SeekOrigin.Begin);

                // A response with no Content-Length header is always read in full.
                var responseBody = context.Response.ContentLength > _requestBodyLimitInBytes
                    ? $"Ignored (larger than {_requestBodyLimitInBytes} bytes)"
                    : await new StreamReader(context.Response.Body).ReadToEndAsync();

                await logger.LogResponse(logId, principalProvider.UserName, context.Response.StatusCode, responseBody, (int)timer.ElapsedMilliseconds);
            }

            // Reading for the log moves the position, so rewind again before copying, then write
            // to the original stream again.
            newBody.Seek(0, SeekOrigin.Begin);
            await newBody.CopyToAsync(originalBody);
            context.Response.Body = originalBody;
        }
    }

    /// <summary>
    /// Reads the stream from its start in blocks of 4096 characters until ReadBlock returns 0.
    /// </summary>
    private static string ReadStreamInChunks(Stream stream)
    {
        stream.Seek(0, SeekOrigin.Begin);

        using var textWriter = new StringWriter();
        using var reader = new StreamReader(stream);

        var readChunkBuffer = new char[4096];
        int readChunkLength;
        do
        {
            readChunkLength = reader.ReadBlock(readChunkBuffer, 0, readChunkBuffer.Length);
            textWriter.Write(readChunkBuffer, 0, readChunkLength);
        } while (readChunkLength > 0);

        return textWriter.ToString();
    }
}
