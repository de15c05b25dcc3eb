using Hangfire;
using Hangfire.MemoryStorage;
using Hangfire.PostgreSql;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Npgsql;
using QuantEngine.Web.Services;
using System;

namespace QuantEngine.Web.Services;

/// <summary>
/// Configuration extensions for Hangfire services.
/// </summary>
public static class HangfireServiceExtensions
{
    /// <summary>
    /// Configures Hangfire with PostgreSQL storage, falling back to in-memory storage
    /// when the database cannot be reached.
    /// </summary>
    /// <param name="services">Service collection.</param>
    /// <param name="connectionString">PostgreSQL connection string.</param>
    /// <returns>Service collection for chaining.</returns>
    public static IServiceCollection AddHangfireServices(
        this IServiceCollection services,
        string connectionString)
    {
        // The storage choice is made inside this callback, so the PostgreSQL probe and any
        // fallback happen when Hangfire builds its configuration, not when this method returns.
        services.AddHangfire(configuration =>
        {
            configuration
                .SetDataCompatibilityLevel(CompatibilityLevel.Version_180)
                .UseSimpleAssemblyNameTypeSerializer()
                .UseRecommendedSerializerSettings();

            // Any failure to open a connection, whether a bad connection string, an unreachable
            // host or rejected credentials, switches to in-memory storage. Jobs and recurring
            // schedules there are lost when the process exits.
            try
            {
                using (var connection = new NpgsqlConnection(connectionString))
                {
                    // The connection is opened and disposed only as a reachability probe. Hangfire
                    // opens its own connections from the same string.
                    connection.Open();
                }

                // PrepareSchemaIfNecessary creates the Hangfire tables on first use. The 15-second
                // poll interval means a newly enqueued job can wait up to about 15 seconds before
                // a worker takes it.
                configuration.UsePostgreSqlStorage(
                    options => options.UseNpgsqlConnection(connectionString),
                    new PostgreSqlStorageOptions
                    {
                        QueuePollInterval = TimeSpan.FromSeconds(15),
                        PrepareSchemaIfNecessary = true
                    });
                Console.WriteLine("[Hangfire] Configured PostgreSQL storage successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Hangfire] PostgreSQL connection failed ({ex.Message}). Falling back to MemoryStorage.");
                configuration.UseMemoryStorage();
            }
        });

        services.AddHangfireServer(options =>
        {
            // Worker count scales with cores, for example 8 cores gives 16 workers.
            options.WorkerCount = Environment.ProcessorCount * 2;
            // Only the "default" queue is processed. Jobs placed on any other queue name are never
            // picked up by this server.
            options.Queues = new[] { "default" };
        });

        services.AddScoped<SchedulerService>();

        return services;
    }

    /// <summary>
    /// Maps the Hangfire dashboard to the application.
    /// </summary>
    /// <param name="app">Application builder.</param>
    /// <param name="serviceProvider">Service provider.</param>
    /// <returns>Application builder for chaining.</returns>
    public static IApplicationBuilder UseHangfireSetup(
        this IApplicationBuilder app,
        IServiceProvider serviceProvider)
    {
        // Map Hangfire dashboard at /hangfire with authorization
        app.UseHangfireDashboard("/hangfire", new DashboardOptions
        {
            Authorization = new[] { new HangfireAuthorizationFilter() }
        });

        // Initialize recurring schedules
        using (var scope = serviceProvider.CreateScope())
        {
            // SchedulerService must already be registered, as AddHangfireServices does. Otherwise
            // this throws at startup.
            var scheduler = scope.ServiceProvider.GetRequiredService<SchedulerService>();
            scheduler.InitializeSchedules();
        }

        return app;
    }
}

/// <summary>
/// Authorization filter for Hangfire dashboard.
/// Restricts access to authenticated users.
/// </summary>
public class HangfireAuthorizationFilter : Hangfire.Dashboard.IDashboardAuthorizationFilter
{
    /// <summary>
    /// Determines if the current user is authorized to access Hangfire dashboard.
    /// </summary>
    /// <param name="context">Dashboard context.</param>
    /// <returns>True if authorized; otherwise, false.</returns>
    public bool Authorize(Hangfire.Dashboard.DashboardContext context)
    {
        // A missing identity counts as unauthenticated and is denied.
        var httpContext = Hangfire.Dashboard.AspNetCoreDashboardContextExtensions.GetHttpContext(context);
        
        // Require authentication for dashboard access
        return httpContext.User.Identity?.IsAuthenticated ?? false;
    }
}
