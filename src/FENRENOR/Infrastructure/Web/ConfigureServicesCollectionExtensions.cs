/*
 * Adds web-host service registrations. AddApplicationLifetime registers ApplicationLifetimeService
 * as a hosted service and lengthens the host shutdown timeout. AddForwardedHeaders configures
 * forwarded-header handling only when an environment variable turns it on. Both return the same
 * collection, so calls can be chained.
 */
namespace FENRENOR.Infrastructure.Web;

using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using System;

public static class ConfigureServicesCollectionExtensions
{
    public static IServiceCollection AddApplicationLifetime(this IServiceCollection services)
    {
        services.AddHostedService<ApplicationLifetimeService>();
        // Gives hosted services up to 45 seconds to stop when the host shuts down.
        services.Configure<Microsoft.Extensions.Hosting.HostOptions>(opts => opts.ShutdownTimeout = TimeSpan.FromSeconds(45));

        return services;
    }
    public static IServiceCollection AddForwardedHeaders(this IServiceCollection services)
    {
        // The comparison ignores case, so "TRUE" or "True" also enable it; any other value, or an
        // unset variable, leaves ForwardedHeadersOptions untouched.
        if (string.Equals(Environment.GetEnvironmentVariable("ASPNETCORE_FORWARDEDHEADERS_ENABLED"),
                "true", StringComparison.OrdinalIgnoreCase))
        {
            services.Configure<ForwardedHeadersOptions>(options =>
            {
                options.ForwardedHeaders =
                    Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor | Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto;
                // Only loopback proxies are allowed by default.
                // Clear that restriction because forwarders are
                // being enabled by explicit configuration.
                options.KnownNetworks.Clear();
                options.KnownProxies.Clear();
            });
        }

        return services;
    }
}
