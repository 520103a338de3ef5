/*
 * Registers authorization for an assembly. Each policy class becomes a named policy keyed by its
 * full type name, the permission handler and the role repository become singletons, and each type
 * whose direct base is AuthorizationHandler<> is added as a handler. The policy scan runs when the
 * authorization options are first built, not at registration time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace FENRENOR.Infrastructure.Web.Authorization.Policies;

public static class PolicyServiceCollectionExtensions
{
    public static IServiceCollection AddAuthorizationPolicies(this IServiceCollection services, Assembly assembly)
    {
        services.Configure<AuthorizationOptions>(options =>
        {
            // Only non-abstract types that implement IPolicy directly or through a base class are
            // picked up, so the abstract PolicyBase is skipped.
            var policyTypes = assembly.GetTypes()
                .Where(t => !t.IsAbstract && t.GetInterfaces().Any(i => i == typeof(IPolicy)))
                .ToList();

            foreach (var policyType in policyTypes)
            {
                // Requires a public parameterless constructor.
                IPolicy? policy = Activator.CreateInstance(policyType) as IPolicy;
                // Each policy instance is created once and captured by the lambda, and a type with
                // no full name is registered under an empty name.
                options.AddPolicy(policyType.FullName ?? string.Empty, p => { policy?.Configure(p); });
            }
        });

        services.AddSingleton<IAuthorizationRepository, AuthorizationRepository>();
        services.AddSingleton(typeof(IAuthorizationHandler),
            typeof(PermissionRequirementHandler));

        // Only direct subclasses match, so a handler that derives from another handler class is
        // not found.
        List<Type> requirementHandlers = assembly.GetTypes()
                .Where(t => t.BaseType != null
                            && t.BaseType.IsGenericType
                            && t.BaseType.GetGenericTypeDefinition() == typeof(AuthorizationHandler<>))
                .ToList();

        foreach (Type handler in requirementHandlers)
        {
            services.AddSingleton(typeof(IAuthorizationHandler),
                handler);
        }

        return services;
    }
}
