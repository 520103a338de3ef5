/*
 * ASP.NET Core middleware that records each incoming request and its response through
 * IIncomingCommunicationLogger when the LogIncomingCommunication setting is true. It buffers the
 * request body so it can be read for the log and then rewound for later handlers. It also swaps
 * the response stream for a memory stream so the response can be read back after the pipeline
 * runs. LogRequest returns an id that LogResponse needs, and the buffered response is copied to
 * the real stream in finally.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using WellaTec.Logging;
using FENRENOR.Infrastructure.Identity;
using System.Diagnostics;
using Microsoft.IO;

namespace FENRENOR.Infrastructure.Web.Middleware
{
    internal class IncomingCommunicationLoggingMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Used for both directions: a body whose declared Content-Length exceeds this is logged as
        /// a placeholder text instead.
        /// </summary>
        private readonly int _requestBodyLimitInBytes = 30000; // ~ 30 KB

        /// <summary>
        /// 
        /// Docs: https://learn.microsoft.com/en-us/aspnet/core/fundamentals/http-requests
        /// </summary>
        public IncomingCommunicationLoggingMiddleware(RequestDelegate next, IConfiguration configuration)
        {
            _next = next;
            _configuration = configuration;
        }

        public async Task Invoke(HttpContext context, IIncomingCommunicationLogger logger, IPrincipalProvider principalProvider)
        {
            bool enabled = _configuration.GetValue<bool>("LogIncomingCommunication", false);
            // With logging off, the pipeline runs with no buffering and no stream swap.
            if (enabled == false || logger == null)
            {
                await _next(context);

                return;
            }

            var originalBody = context.Response.Body;

            await using var newBody = new MemoryStream();
            // Downstream writes land in memory from here until finally copies them out.
            context.Response.Body = newBody;

            long? logId = null;

            var timer = new Stopwatch();

            try
            {
                // Lets the request body be read here and read again by later middleware.
                context.Request.EnableBuffering();

                await using var requestStream = _recyclableMemoryStreamManager.GetStream();
                string? requestBody;
                // A missing Content-Length compares as false, so a chunked body of any size is
                // read in full.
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
                        host: context.Request.Host.ToString(),
                        method: context.Request.Method,
                        path: context.Request.Path,
                        queryString: context.Request.QueryString.ToString(),
                        ip: context.Request.HttpContext.Connection.RemoteIpAddress?.ToString(),
                        requestBody: requestBody
                );

                // Rewinds the buffered request so the next handler reads it from the start.
                context.Request.Body.Position = 0;

                // Timing covers only the downstream pipeline, not the request logging.
                timer.Start();

                await _next(context);
            }
            finally
            {
                // logId stays null if reading the body or LogRequest throws, and then no response
                // is logged.
                if (logId != null)
                {
                    timer.Stop();

                    // Copying response data
                    newBody.Seek(0, SeekOrigin.Begin);
                    
                    string? responseBody;
                    // Only a declared Content-Length is checked; a response without one is read
                    // whole.
                    if (context.Response.ContentLength > _requestBodyLimitInBytes)
                    {
                        responseBody = $"Ignored (larger than {_requestBodyLimitInBytes} bytes)";
                    }
                    else
                    {
                        // context.Response.Body is still the memory stream here, rewound just
                        // above.
                        var reader = new StreamReader(context.Response.Body);
                        responseBody = await reader.ReadToEndAsync();
                    }

                    await logger.LogResponse(logId.Value, principalProvider.UserName, context.Response.StatusCode, responseBody, (int)timer.ElapsedMilliseconds);
                }

                // Runs even when the logger is off for this request or an exception occurred, so
                // the client still receives whatever was written; later writes go to the original
                // stream again.
                newBody.Seek(0, SeekOrigin.Begin);
                await newBody.CopyToAsync(originalBody);
                context.Response.Body = originalBody;
            }
        }

        private static readonly RecyclableMemoryStreamManager _recyclableMemoryStreamManager = new RecyclableMemoryStreamManager();
        
        /// <summary>
        /// Reads the whole stream from its start as text, in blocks of 4096 characters.
        /// </summary>
        private static string ReadStreamInChunks(Stream stream)
        {
            stream.Seek(0, SeekOrigin.Begin);
            using StringWriter sw = new StringWriter();
            using StreamReader sr = new StreamReader(stream);
            Char[] readBuff = new Char[4096];
            int count;
            do
            {
                // ReadBlock returns 0 only at the end of the stream, which ends the loop.
                count = sr.ReadBlock(readBuff, 0, readBuff.Length);
                sw.Write(readBuff, 0, count);
            } while (count > 0);
            return sw.ToString();
        }
    }
}
