/*
 * Composes and starts the web host: Serilog logging with an optional Telegram sink, cookie
 * authentication for the admin area, Razor Pages and FastEndpoints, the PostgreSQL-backed
 * repositories and collection services, and Hangfire. Before the request pipeline runs, it
 * initializes the collection schema once in its own scope. A failure there is logged and startup
 * continues. Authentication is placed before authorization, and both come before pages and
 * endpoints are mapped.
 */
using FastEndpoints;
using QuantEngine.Application.Interfaces;
using QuantEngine.Application.Services;
using QuantEngine.Core.Interfaces;
using QuantEngine.Infrastructure.Data;
using QuantEngine.Infrastructure.Repositories;
using QuantEngine.Infrastructure.Services;
using QuantEngine.Web.Infrastructure;
using QuantEngine.Web.Services;
using Serilog;
using Serilog.Events;

var builder = WebApplication.CreateBuilder(args);
// The ! only suppresses the nullable warning, so a missing DefaultConnection passes null on to the
// connection factory and the Hangfire setup.
var connectionString = builder.Configuration.GetConnectionString("DefaultConnection")!;

builder.Host.UseSerilog((context, logger) =>
{
    logger.MinimumLevel.Information()
        .MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Warning)
        .WriteTo.Console();

    var botToken = context.Configuration["Telegram:BotToken"];
    var chatId = context.Configuration["Telegram:ChatId"];
    var apiBaseUrl = context.Configuration["Telegram:ApiBaseUrl"];
    // The Telegram sink is added only when both token and chat id are set. The optional base URL
    // picks the two- or three-argument constructor.
    if (!string.IsNullOrEmpty(botToken) && !string.IsNullOrEmpty(chatId))
    {
        logger.WriteTo.Sink(string.IsNullOrEmpty(apiBaseUrl) ? new TelegramSink(botToken, chatId) : new TelegramSink(botToken, chatId, apiBaseUrl));
    }
});

builder.Services.AddAuthentication(AdminAuthDefaults.Scheme)
    .AddCookie(AdminAuthDefaults.Scheme, options =>
    {
        options.Cookie.Name = AdminAuthDefaults.CookieName;
        options.LoginPath = "/Account/Login";
    });
builder.Services.AddAuthorization();
builder.Services.AddRazorPages();
builder.Services.AddFastEndpoints();

builder.Services.AddSingleton<IDbConnectionFactory>(new NpgsqlConnectionFactory(connectionString));
// CollectionRepository is registered once per scope and both interfaces resolve to that same
// instance, so reads and writes within one scope share one object.
builder.Services.AddScoped<CollectionRepository>();
builder.Services.AddScoped<ICollectionReadRepository>(sp => sp.GetRequiredService<CollectionRepository>());
builder.Services.AddScoped<ICollectionWriteRepository>(sp => sp.GetRequiredService<CollectionRepository>());
builder.Services.AddScoped<ICollectionReadModelService, CollectionReadModelService>();
builder.Services.AddScoped<IWorkspaceRepository, WorkspaceRepository>();
builder.Services.AddScoped<IPostgresqlHistoryStore, PostgresqlHistoryStore>();
builder.Services.AddScoped<ICollectionSchemaInitializer, CollectionSchemaInitializer>();
builder.Services.AddScoped<AuthService>();
builder.Services.AddSingleton<IIpLockoutService, IpLockoutService>();
builder.Services.AddSingleton<GatherTradingDataParser>();
builder.Services.AddOptions<SchedulerServiceOptions>();
builder.Services.AddHostedService<CollectionBootstrapHostedService>();

builder.Services.AddScoped<ICollectionOrchestrator, KisDataCollectionOrchestrator>();
builder.Services.AddSingleton<SourcePriorityResolver>();
builder.Services.AddSingleton<PriceDataNormalizer>();
builder.Services.AddSingleton<IRuntimeAuditTrailService, RuntimeAuditTrailService>();
builder.Services.AddScoped<ITokenCache, PostgresTokenCache>();
builder.Services.AddHttpClient<IKisApiClient, KisApiClient>();

builder.Services.AddHangfireServices(connectionString);

var app = builder.Build();

// The schema initializer is scoped, so it is resolved inside a scope that is disposed once
// initialization finishes.
using (var scope = app.Services.CreateScope())
{
    try
    {
        await scope.ServiceProvider.GetRequiredService<ICollectionSchemaInitializer>().InitializeAsync();
    }
    catch (Exception ex)
    {
        app.Logger.LogError(ex, "Collection schema initialization failed; the database may be down");
    }
}

app.UseAuthentication();
app.UseAuthorization();
app.UseHangfireSetup(app.Services);
app.MapRazorPages();
app.UseFastEndpoints();

app.Run();

public partial class Program { }
