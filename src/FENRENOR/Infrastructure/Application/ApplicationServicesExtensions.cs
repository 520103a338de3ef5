/*
 * Extension methods that register infrastructure services on an IServiceCollection, each returning
 * the same collection so calls can be chained. The Google Pub/Sub and storage methods reject a
 * null options delegate and bind it to GcpServiceAccountOptions. The cron job method sets up
 * Quartz with an in-memory job store and the default thread pool. RegisterServices finds
 * implementations by reflection instead, turning a ServiceLifetime value into a call to the
 * matching generic Add method for each concrete type in an assembly.
 */
using System.Reflection;
using FENRENOR.Infrastructure.Caching;
using FENRENOR.Infrastructure.Domain.Events;
using FENRENOR.Infrastructure.Identity;
using FENRENOR.Infrastructure.MessageBrokers.Abstract;
using FENRENOR.Infrastructure.Notification.Email;
using FENRENOR.Infrastructure.OS;
using FENRENOR.Infrastructure.Storages.GoogleCloudStorage.Abstract;
using FENRENOR.Infrastructure.Validation.Factory;
using WellaTec.Application.Options;
using WellaTec.CronJobs;
using WellaTec.MessageBrokers.Concrete;
using WellaTec.Notification.Email.Concrete;
using WellaTec.Storages.GoogleCloudStorage.Concrete;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Quartz;
using Quartz.Impl;
using Quartz.Spi;

namespace FENRENOR.Infrastructure.Application;

public static class ApplicationServicesExtensions
{
    public static IServiceCollection AddInfrastructureServices(this IServiceCollection services)
    {
        // Scoped, so each scope's DomainEvents dispatches through that scope's provider; the
        // handler list is static and shared.
        services.AddScoped<IDomainEvents, DomainEvents>();
        services.AddScoped<IValidatorFactory, ValidatorFactory>();
        services.AddHttpContextAccessor();
        services.AddSingleton<IPrincipalProvider, PrincipalProvider>();
        services.AddDateTimeProvider();
        return services;
    }

    public static IServiceCollection AddEmailNotification(this IServiceCollection services)
    {
        services.AddSingleton<WellaTec.Notification.Email.IEmailNotification, EmailNotification>();
        return services;
    }

    public static IServiceCollection AddInMemoryCache(this IServiceCollection services)
    {
        services.AddMemoryCache();
        services.AddSingleton<IMemoryCacheExtended, MemoryCacheExtended>();
        return services;
    }

    /// <summary>
    /// This method and AddGoogleStorageService both configure the same GcpServiceAccountOptions, so
    /// when both are called, each delegate runs in registration order on the one options instance.
    /// </summary>
    public static IServiceCollection AddGooglePubSubService(this IServiceCollection services, Action<GcpServiceAccountOptions> options)
    {
        if (options is null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        services.Configure(options);
        services.AddSingleton<IGooglePubSubService, GooglePubSubService>();

        return services;
    }

    public static IServiceCollection AddGoogleStorageService(this IServiceCollection services, Action<GcpServiceAccountOptions> options)
    {
        if (options is null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        services.Configure(options);
        services.AddScoped<IGoogleStorageService, GoogleStorageService>();

        return services;
    }

    public static IServiceCollection AddCronJobServices(this IServiceCollection services)
    {
        services.AddQuartz(q =>
        {
            q.UseSimpleTypeLoader();
            q.UseInMemoryStore();
            // At most ten jobs run at the same time, and further triggered jobs wait for a free
            // thread.
            q.UseDefaultThreadPool(tp => { tp.MaxConcurrency = 10; });
        });

        // Singletons, so the scheduler and its job factory outlive any scope. The scheduler factory
        // that AddQuartz registered with the settings above is kept.
        services.TryAddSingleton<ISchedulerFactory, StdSchedulerFactory>();
        services.AddSingleton<IJobFactory, JobFactory>();

        return services;
    }

    /// <summary>
    /// Registers every non-interface, non-abstract type in the assembly that is assignable to T as
    /// itself, using the lifetime given. For ServiceLifetime.Scoped, this calls
    /// AddScoped&lt;TService&gt;(IServiceCollection).
    /// </summary>
    public static IServiceCollection RegisterServices<T>(this IServiceCollection services, Assembly assembly,
        ServiceLifetime serviceLifetime)
    {
        // The method name is built from the enum name, so ServiceLifetime.Singleton gives
        // AddSingleton. The argument and parameter counts narrow the match to the overload that
        // takes only the collection. A value with no such method, such as an undefined enum value,
        // leaves the collection unchanged.
        var addMethod = typeof(ServiceCollectionServiceExtensions)
            .GetMethods().FirstOrDefault(info => info.Name == $"Add{serviceLifetime}" && info.IsGenericMethod
                && info.GetGenericArguments().Length == 1 && info.GetParameters().Length == 1);
        if (addMethod is not null)
        {
            Type typeArgument = typeof(T);

            // T itself passes this filter when it is a concrete class, since a type is assignable
            // from itself.
            var implementationTypes = (from t in assembly.GetTypes()
                where typeArgument.IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract select t).ToArray();

            foreach (var item in implementationTypes)
            {
                var concreteMethod = addMethod.MakeGenericMethod(item);
                // The Add method is static, so the first argument is not used as a target, and the
                // array supplies the collection as its single parameter. Calling RegisterServices
                // twice for the same assembly adds every descriptor twice.
                concreteMethod.Invoke(services, new object[] { services });
            }
        }

        return services;
    }
}
