/*
 * Shared fixtures for the tests: a hand-written Avro specific record, a logger provider that keeps
 * every formatted log entry in memory, and a web application starter. The starter runs the service
 * registration callback before Build and the pipeline callback after it. It then starts the app on
 * the in-memory test server or on Kestrel at loopback, and returns it for the caller to dispose.
 */
using System.Collections.Concurrent;
using Avro;
using Avro.Specific;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PegasusLoggingService.Business.Abstract;

namespace Backend.Tests;

/// <summary>
/// An Avro record as the Avro code generator writes one.
/// </summary>
public class SampleRecord : ISpecificRecord
{
    public static readonly Schema _SCHEMA = Schema.Parse(
        "{\"type\":\"record\",\"name\":\"SampleRecord\",\"namespace\":\"Backend.Tests\",\"fields\":[{\"name\":\"Name\",\"type\":\"string\"},{\"name\":\"Count\",\"type\":\"int\"}]}");

    public Schema Schema => _SCHEMA;
    public string Name { get; set; } = "";
    public int Count { get; set; }

    /// <summary>
    /// Positions follow the schema's field order, 0 for Name and 1 for Count; Put uses the same
    /// mapping, and any other position throws.
    /// </summary>
    public object Get(int fieldPos) => fieldPos switch
    {
        0 => Name,
        1 => Count,
        _ => throw new AvroRuntimeException("Bad index " + fieldPos)
    };

    public void Put(int fieldPos, object fieldValue)
    {
        switch (fieldPos)
        {
            case 0: Name = (string)fieldValue; break;
            case 1: Count = (int)fieldValue; break;
            default: throw new AvroRuntimeException("Bad index " + fieldPos);
        }
    }
}

/// <summary>
/// Keeps what the logging stand-in writes, as a host's log sink would.
/// </summary>
public class RecordingLoggerProvider : ILoggerProvider, ILogger
{
    /// <summary>
    /// A concurrent queue, because log calls can arrive from several threads while a test reads the
    /// entries.
    /// </summary>
    public ConcurrentQueue<(LogLevel Level, string Message, Exception? Exception)> Entries { get; } = new();

    /// <summary>
    /// Matches a substring of the formatted message at exactly the given level.
    /// </summary>
    public bool Contains(LogLevel level, string text) => Entries.Any(e => e.Level == level && e.Message.Contains(text));

    /// <summary>
    /// Every category gets this same instance, so all loggers write into one Entries queue.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    /// <summary>
    /// Every level is enabled, so nothing is filtered before Log records it.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        Entries.Enqueue((logLevel, formatter(state, exception), exception));

    public void Dispose()
    {
    }

    /// <summary>
    /// Registers the logging stand-in's ILogService&lt;&gt; writing to this provider.
    /// </summary>
    public IServiceCollection AddTo(IServiceCollection services) => services
        .AddLogging(builder => builder.AddProvider(this))
        .AddSingleton(typeof(ILogService<>), typeof(LogService<>));
}

/// <summary>
/// A web application on Kestrel on 127.0.0.1, on a free port, or on the in-memory test server.
/// </summary>
public static class TestWeb
{
    public static async Task<WebApplication> StartAsync(Action<WebApplication> configure, Action<IServiceCollection>? services = null,
        bool testServer = false)
    {
        var builder = WebApplication.CreateBuilder();
        // The in-memory server needs no network binding. Otherwise Kestrel listens on port 0, so
        // the system picks a free port.
        if (testServer) builder.WebHost.UseTestServer();
        else builder.WebHost.UseUrls("http://127.0.0.1:0");
        // Default providers are removed, so only providers added through the services callback
        // receive log output.
        builder.Logging.ClearProviders();
        services?.Invoke(builder.Services);
        var app = builder.Build();
        // Runs after Build, so the callback can use the built service provider and configuration
        // before the app starts.
        configure(app);
        await app.StartAsync();
        return app;
    }

    public static string Address(this WebApplication app) => app.Urls.First();
}
