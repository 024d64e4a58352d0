/*
 * Builds and runs the web host for the read API, either as a console process on a fixed localhost
 * port or under the Windows Service Control Manager. RunAsync picks the mode from the first
 * argument. Both modes go through one private Create, which registers services, runs the caller's
 * configure callback, and only then adds the adapter bindings and the optional audit retention.
 * The built pipeline runs routing, authentication, read metrics, an optional drain gate,
 * exception-to-problem conversion and status-code pages, in that order, ahead of the mapped
 * endpoints.
 */
namespace TorvoTia.LegacyApi.Host;

using System.Runtime.Versioning;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorvoTia.LegacyApi.Contracts;
using TorvoTia.LegacyApi.Host.Native;

public static class ApiHost
{
    internal const string ServiceName = "TorvoTia.LegacyApi";
    private const int LocalPort = 5087;
    public static async Task<int> RunAsync(
        string[] args,
        Action<WebApplicationBuilder> configure = null)
    {
        // The list pattern matches only when "--windows-service" is the first argument. It is
        // sliced off with args[1..], so the builder's configuration never sees it. The same flag
        // in any later position is passed through unchanged.
        if (args is [ "--windows-service", .. ])
        {
            // Service mode is refused with exit code 1 and no host is built unless the process
            // really was started by the Service Control Manager on Windows.
            if (!OperatingSystem.IsWindows() || !WindowsServiceHelpers.IsWindowsService())
            {
                Console.Error.WriteLine("--windows-service requires Windows Service Control Manager startup.");
                return 1;
            }
            await CreateWindowsService(args[1..], configure).RunAsync();
            return 0;
        }
        await Create(args, configure).RunAsync();
        return 0;
    }

    public static WebApplication Create(
        string[] args,
        Action<WebApplicationBuilder> configure = null)
        => Create(args, false, configure);

    /// <summary>
    /// Wraps the caller's callback so that service lifetime, event-log logging under ServiceName
    /// and a 30-second startup timeout are added first. The caller's callback runs after them and
    /// can therefore override them.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static WebApplication CreateWindowsService(string[] args, Action<WebApplicationBuilder> configure = null)
        => Create(args, true, builder =>
        {
            builder.Services.AddSingleton<IHostLifetime, WindowsServiceLifetime>();
            builder.Services.Configure<WindowsServiceLifetimeOptions>(options =>
                options.ServiceName = ServiceName);
            builder.Services.Configure<HostOptions>(options =>
                options.StartupTimeout = TimeSpan.FromSeconds(30));
            builder.Logging.AddEventLog(settings =>
                settings.SourceName = ServiceName);
            // Entries from ReadAuditLog's category at Information and above are written to the
            // event log.
            builder.Logging.AddFilter<EventLogLoggerProvider>(
                typeof(ReadAuditLog).FullName,
                LogLevel.Information);
            // This wrapper is the callback Create invokes after its default registrations but
            // before NativeAdapterBindings and retention are added.
            configure?.Invoke(builder);
        });

    private static WebApplication Create(
        string[] args,
        bool windowsService,
        Action<WebApplicationBuilder> configure)
    {
        // For the service, the content root is set to the binaries' directory so that content and
        // configuration files resolve there and not against the process working directory. A null
        // value keeps the builder's default.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(ApiHost).Assembly.GetName().Name,
            ContentRootPath = windowsService ? AppContext.BaseDirectory : null,
        });
        if (windowsService)
        {
            // Hosting URLs are not preferred, and Kestrel is configured from an empty
            // configuration, so neither URL settings nor a Kestrel configuration section can add
            // endpoints. The service listens only on localhost at LocalPort.
            builder.WebHost.PreferHostingUrls(false);
            builder.WebHost.ConfigureKestrel(options =>
            {
                options.Configure(new ConfigurationBuilder().Build());
                options.ListenLocalhost(LocalPort);
            });
        }
        else
            builder.WebHost.UseUrls($"http://localhost:{LocalPort}");
        // Caps every request body at 16 * 1024 = 16384 bytes in both modes. A larger body surfaces
        // as a BadHttpRequestException with status 413, which ApiProblems maps to
        // REQUEST_TOO_LARGE.
        builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = 16 * 1024);
        // JSON binding is strict: numbers written as strings are rejected, a repeated property
        // name fails, and property names must match exactly in case.
        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            options.SerializerOptions.NumberHandling = JsonNumberHandling.Strict;
            options.SerializerOptions.AllowDuplicateProperties = false;
            options.SerializerOptions.PropertyNameCaseInsensitive = false;
        });
        builder.Services.AddHttpContextAccessor();
        SignInStandIn.AddServices(builder.Services);
        builder.Services.AddMetrics();
        // One ReadAuditLog instance serves three roles: the singleton itself, the IReadAuditSink
        // used by writers, and the hosted service. All three resolve to the same object.
        builder.Services.AddSingleton<ReadAuditLog>();
        builder.Services.AddSingleton<IReadAuditSink>(services =>
            services.GetRequiredService<ReadAuditLog>());
        builder.Services.AddHostedService(services =>
            services.GetRequiredService<ReadAuditLog>());
        builder.Services.AddSingleton<ReadMetrics>();
        builder.Services.AddSingleton<ReadAuditMetrics>();
        builder.Services.AddSingleton<ODataContinuation>();
        // The host's own session source: VerifiedNativeSessionPublisher publishes verified handles
        // into it and NamedPipeAdapterProvider looks them up. A caller's session key is its
        // ClaimTypes.Sid claim, which the sign-in sets.
        builder.Services.AddSingleton<INativeSessionSource>(services => new NativeSessionHandoff(
            caller => caller.FindFirst(System.Security.Claims.ClaimTypes.Sid)?.Value,
            services.GetService<TimeProvider>()));
        // The adapter provider and the publisher are scoped per request. Both receive the same
        // session source and NativeAdapterBindings, plus ApplicationStopping so their work can
        // observe host shutdown.
        builder.Services.AddScoped<ILegasyAdapterProvider>(services => new NamedPipeAdapterProvider(
            services.GetRequiredService<NativeAdapterBindings>(),
            services.GetService<INativeSessionSource>(),
            services.GetRequiredService<IHttpContextAccessor>(),
            services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping));
        builder.Services.AddScoped(services => new VerifiedNativeSessionPublisher(
            services.GetRequiredService<NativeAdapterBindings>(),
            services.GetService<INativeSessionSource>(),
            services.GetRequiredService<IHttpContextAccessor>(),
            services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping));
        // The caller's configure runs after the defaults above, so it can replace any of them.
        // NativeAdapterBindings is constructed immediately afterwards from builder.Configuration,
        // so configuration sources added by configure are included.
        configure?.Invoke(builder);
        builder.Services.AddSingleton(new NativeAdapterBindings(builder.Configuration));
        var retention = ReadAuditRetentionOptions.Read(builder.Configuration);
        // Retention, its hosted service and ReadAuditExport are registered only when
        // ReadAuditRetentionOptions.Read returns options. Both use TimeProvider.System when no
        // TimeProvider is registered.
        if (retention != null)
        {
            builder.Services.AddSingleton(services => new ReadAuditRetention(
                retention,
                services.GetService<TimeProvider>() ?? TimeProvider.System,
                services.GetRequiredService<ILogger<ReadAuditRetention>>()));
            builder.Services.AddHostedService(services =>
                services.GetRequiredService<ReadAuditRetention>());
            builder.Services.AddSingleton(services => new ReadAuditExport(
                services.GetRequiredService<ReadAuditRetention>().Segments,
                services.GetService<TimeProvider>() ?? TimeProvider.System,
                services.GetRequiredService<ILogger<ReadAuditLog>>()));
        }
        var app = builder.Build();
        // Resolving ReadAuditMetrics right after Build creates the singleton eagerly, before the
        // first request arrives.
        _ = app.Services.GetRequiredService<ReadAuditMetrics>();
        // ReadMetrics is added after authentication and before the drain gate, so drain, problem
        // and status-code responses are all measured. HandleExceptionsAsync sits inside the drain
        // gate, so it catches exceptions only from the middleware and endpoints after it.
        app.UseRouting();
        app.UseAuthentication();
        app.Use(app.Services.GetRequiredService<ReadMetrics>().MeasureAsync);
        // The drain middleware is added only when configuration registered a ReadServiceDrain.
        // Create itself never registers one.
        if (app.Services.GetService<ReadServiceDrain>() is { } drain)
            app.Use(drain.InvokeAsync);
        app.Use(ApiProblems.HandleExceptionsAsync);
        // Error statuses that reach this middleware without a body, such as 404 for an unmatched
        // route or 405, are rewritten as the same problem JSON through ForHttpStatus.
        app.UseStatusCodePages(status => ApiProblems.ForHttpStatus(
                status.HttpContext, status.HttpContext.Response.StatusCode)
            .ExecuteAsync(status.HttpContext));
        ReadEndpoints.Map(app);
        SignInStandIn.Map(app);
        return app;
    }
}
