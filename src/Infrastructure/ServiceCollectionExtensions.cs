/*
 * Wires the library into dependency injection. MediatR scans the caller's assemblies plus the
 * library's own, and the same array feeds AssemblyRegister for type lookups. TransactionBehavior
 * is added as an open pipeline behavior so every request passes through it.
 */
using System.Reflection;
using IxneLio.Core.CQRS.Application;
using IxneLio.Core.CQRS.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace IxneLio.Core.CQRS.Infrastructure;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the library and the handlers of the assemblies; the caller registers TDbContext.
    /// </summary>
    public static IServiceCollection AddCqrs<TDbContext>(this IServiceCollection services, params Assembly[] assemblies)
        where TDbContext : DbContext
    {
        // The library's own assembly is appended so the handlers it defines are scanned as well.
        Assembly[] all = [.. assemblies, typeof(ServiceCollectionExtensions).Assembly];
        return services
            .AddSingleton(new AssemblyRegister(all))
            .AddMediatR(c => c.RegisterServicesFromAssemblies(all).AddOpenBehavior(typeof(TransactionBehavior<,>)))
            .AddScoped<IExecutor, Executor>()
            .AddScoped<IInternalCommandRepository, InternalCommandRepository>()
            .AddScoped<DbContext>(sp => sp.GetRequiredService<TDbContext>());
    }
}
