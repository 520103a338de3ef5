/*
 * Exposes the system clock through IDateTimeProvider, registered as a singleton by
 * AddDateTimeProvider, and converts Turkish local times to UTC.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Globalization;

namespace FENRENOR.Infrastructure.OS;


public interface IDateTimeProvider
{
    DateTime Now { get; }
    DateTime UtcNow { get; }

    DateTimeOffset OffsetNow { get; }
    DateTimeOffset OffsetUtcNow { get; }
    DateTime? TurkishDateTimeToUtc(DateTimeOffset? trDatetime);
}

public class DateTimeProvider : IDateTimeProvider
{
    public DateTime Now => DateTime.Now;

    public DateTime UtcNow => DateTime.UtcNow;

    public DateTimeOffset OffsetNow => DateTimeOffset.Now;

    public DateTimeOffset OffsetUtcNow => DateTimeOffset.UtcNow;

    public DateTime? TurkishDateTimeToUtc(DateTimeOffset? trDatetime)
    {
        // The invariant text puts date and time in the first 20 characters, ending at the space
        // before the offset. The offset is dropped and the clock time is read as +03:00, so 10:30
        // at any offset returns 07:30 UTC. A null input returns null.
        var dateStr = trDatetime?.ToString(CultureInfo.InvariantCulture);

        var dt = dateStr?[..20];
        if (dt != null)
        {
            dt = dt.Replace("+", "");
            dt += "+03:00";

            if (dt != "+03:00")
            {
                var dtu = DateTime.Parse(dt, CultureInfo.InvariantCulture);

                // Parse yields local time; ToUniversalTime converts it back to UTC.
                return dtu.ToUniversalTime();
            }
        }

        return null;
    }
}

public static class DateTimeProviderExtensions
{
    public static IServiceCollection AddDateTimeProvider(this IServiceCollection services)
    {
        services.AddSingleton<IDateTimeProvider, DateTimeProvider>();
        return services;
    }
}
