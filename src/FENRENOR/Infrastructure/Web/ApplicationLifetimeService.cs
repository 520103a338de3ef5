/*
 * Writes a log line when the host reports that it has started, is stopping and has stopped. It
 * does this by hooking the IHostApplicationLifetime tokens when the hosted service starts.
 */
using Microsoft.Extensions.Hosting;
using PegasusLoggingService.Business.Abstract;

namespace FENRENOR.Infrastructure.Web;

/// <summary>
/// Logs when the application has started, is stopping and has stopped.
/// </summary>
public class ApplicationLifetimeService : IHostedService
{
    private readonly IHostApplicationLifetime _applicationLifetime;
    private readonly ILogService<ApplicationLifetimeService> _logService;

    public ApplicationLifetimeService(IHostApplicationLifetime applicationLifetime, ILogService<ApplicationLifetimeService> logService)
    {
        _applicationLifetime = applicationLifetime;
        _logService = logService;
    }

    /// <summary>
    /// Only registers callbacks, which the host's tokens fire later; a token that is already
    /// cancelled runs its callback at once, so no event is missed.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _applicationLifetime.ApplicationStarted.Register(() => _logService.LogInformation("Application started"));
        _applicationLifetime.ApplicationStopping.Register(() => _logService.LogInformation("Application is stopping"));
        _applicationLifetime.ApplicationStopped.Register(() => _logService.LogInformation("Application stopped"));
        return Task.CompletedTask;
    }

    /// <summary>
    /// There is nothing to undo here: the stopping and stopped messages come from the callbacks
    /// registered in StartAsync.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
