/*
 * Checks the infrastructure's service wiring and its domain event dispatch. One test resolves the
 * core services that AddInfrastructureServices registers. Another checks that RegisterServices
 * registers concrete classes under their own type with the given lifetime. A third registers the
 * handlers found in this assembly and dispatches four events. The small Order, Invoice, report and
 * handler types are fixtures for these tests, and the handlers write to one shared static list
 * that the dispatch test inspects.
 */
using FENRENOR.Infrastructure.Application;
using FENRENOR.Infrastructure.Domain.Entities;
using FENRENOR.Infrastructure.Domain.Events;
using FENRENOR.Infrastructure.Identity;
using FENRENOR.Infrastructure.OS;
using FENRENOR.Infrastructure.Validation.Factory;
using Microsoft.Extensions.DependencyInjection;

namespace Backend.Tests;

public class Order : EntityBase<int>
{
}

public class Invoice : EntityBase<int>
{
}

public class OrderEvents
{
    /// <summary>
    /// The three handlers append here, and the dispatch test asserts the list's entire contents, so
    /// any other test that dispatches Order or Invoice events in this process would add entries and
    /// break that assertion.
    /// </summary>
    public static readonly List<string> Handled = new();
}

public class OrderCreatedHandler : IDomainEventHandler<EntityCreatedEvent<Order, int>>
{
    public Task HandleAsync(EntityCreatedEvent<Order, int> domainEvent, CancellationToken cancellationToken)
    {
        OrderEvents.Handled.Add($"created {domainEvent.Entity.Id}");
        return Task.CompletedTask;
    }
}

public class OrderDeletedHandler : IDomainEventHandler<EntityDeletedEvent<Order, int>>
{
    public Task HandleAsync(EntityDeletedEvent<Order, int> domainEvent, CancellationToken cancellationToken)
    {
        OrderEvents.Handled.Add($"deleted {domainEvent.Entity.Id}");
        return Task.CompletedTask;
    }
}

public class InvoiceUpdatedHandler : IDomainEventHandler<EntityUpdatedEvent<Invoice, int>>
{
    public Task HandleAsync(EntityUpdatedEvent<Invoice, int> domainEvent, CancellationToken cancellationToken)
    {
        OrderEvents.Handled.Add($"invoice updated {domainEvent.Entity.Id}");
        return Task.CompletedTask;
    }
}

public interface IReportService
{
}

public class DailyReport : IReportService
{
}

/// <summary>
/// An abstract class that is assignable to IReportService; it is here so the registration test can
/// show that such a class gets no registration.
/// </summary>
public abstract class ReportBase : IReportService
{
}

// DomainEvents keeps its handlers in a static list, so its tests share one class and never run in
// parallel with each other.
public class ApplicationTests
{
    [Fact]
    public void AddInfrastructureServices_ResolvesTheCoreServices()
    {
        using var provider = new ServiceCollection().AddInfrastructureServices().BuildServiceProvider();
        using var scope = provider.CreateScope();

        Assert.IsType<DomainEvents>(scope.ServiceProvider.GetRequiredService<IDomainEvents>());
        Assert.IsType<ValidatorFactory>(scope.ServiceProvider.GetRequiredService<IValidatorFactory>());
        Assert.IsType<PrincipalProvider>(scope.ServiceProvider.GetRequiredService<IPrincipalProvider>());
        Assert.IsType<DateTimeProvider>(scope.ServiceProvider.GetRequiredService<IDateTimeProvider>());
    }

    [Fact]
    public void RegisterServices_RegistersEachClassAssignableToTUnderItself()
    {
        var services = new ServiceCollection().RegisterServices<IReportService>(typeof(ApplicationTests).Assembly, ServiceLifetime.Singleton);
        using var provider = services.BuildServiceProvider();

        // Resolving twice and getting the same instance shows the Singleton lifetime was applied,
        // and that DailyReport is registered under its own type.
        Assert.Same(provider.GetRequiredService<DailyReport>(), provider.GetRequiredService<DailyReport>());
        // Neither the abstract class nor the interface itself may appear as a service type.
        Assert.DoesNotContain(services, d => d.ServiceType == typeof(ReportBase) || d.ServiceType == typeof(IReportService));
    }

    [Fact]
    public async Task DispatchAsync_ReachesOnlyTheHandlersOfThatEventType()
    {
        var services = new ServiceCollection().AddInfrastructureServices();
        DomainEvents.RegisterHandlers(typeof(ApplicationTests).Assembly, services);
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        var domainEvents = scope.ServiceProvider.GetRequiredService<IDomainEvents>();
        // Another scope resolves IDomainEvents and is disposed at once, so the dispatches below
        // show that ending one scope does not stop dispatch through the scope that is still open.
        using (var ended = provider.CreateScope()) ended.ServiceProvider.GetRequiredService<IDomainEvents>();

        await domainEvents.DispatchAsync(new EntityCreatedEvent<Order, int>(new Order { Id = 1 }, DateTime.UtcNow));
        await domainEvents.DispatchAsync(new EntityDeletedEvent<Order, int>(new Order { Id = 2 }, DateTime.UtcNow));
        await domainEvents.DispatchAsync(new EntityUpdatedEvent<Invoice, int>(new Invoice { Id = 3 }, DateTime.UtcNow));
        // No handler exists for an Order update, and InvoiceUpdatedHandler must not receive it, so
        // this dispatch adds nothing; handlers are matched on the exact event type, entity
        // included.
        await domainEvents.DispatchAsync(new EntityUpdatedEvent<Order, int>(new Order { Id = 4 }, DateTime.UtcNow));

        // The expected entries follow dispatch order, one for each handled event.
        Assert.Equal(new[] { "created 1", "deleted 2", "invoice updated 3" }, OrderEvents.Handled);
    }
}
