/*
 * Starts one framework host for the test run and shares it with every test class in the "host"
 * collection. InitializeAsync first starts the echoing RemoteServer, because its address feeds the
 * dev proxy settings. It then sets the environment variables and in-memory settings, builds the
 * host with the test assembly's controllers, the WMS work context and a header-based
 * TestAuthHandler, and starts it. DisposeAsync stops both servers after disposing the client.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Allevik.Framework.WebApp.Hosting;
using Allevik.Framework.WebApp.Logging;
using Allevik.Framework.WorkContexts.WmsWorkContexts;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Serilog.Events;
using Xunit;

namespace Allevik.Framework.Tests;

/// <summary>
/// The one framework host of the test run, on 127.0.0.1, with a second plain server standing in for
/// the dev proxy's remote host.
/// </summary>
public sealed class HostFixture : IAsyncLifetime
{
    public IHost Host { get; private set; }
    public WebApplication Remote { get; private set; }
    public HttpClient Client { get; private set; }
    public bool StartupInitCalled { get; private set; }
    /// <summary>
    /// The minimum level read from the switch just after start, which HostTests expects to be
    /// Error.
    /// </summary>
    public LogEventLevel LevelAtStart { get; private set; }

    public static string RedisServer => "127.0.0.1:" + (Environment.GetEnvironmentVariable("REDIS_PORT") ?? "6379");

    public async Task InitializeAsync()
    {
        Remote = await RemoteServer.StartAsync();
        // Set before the host is built so that building sees them; the Error level shows up again
        // in LevelAtStart.
        Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Development");
        Environment.SetEnvironmentVariable("LOG_MINI_LEVEL", "Error");
        var settings = new Dictionary<string, string>
        {
            ["AllevikServer:MaxRequestBodySize"] = "1",
            ["AppSetting:DefaultCacheServer"] = RedisServer,
            ["DevProxySetting:ForwardConfigs:0:Pattern"] = "^/api/remote",
            ["DevProxySetting:ForwardConfigs:0:Type"] = "Forward",
            ["DevProxySetting:ForwardConfigs:0:ForwardHost"] = Remote.Urls.First(),
            ["DevProxySetting:ForwardConfigs:1:Pattern"] = "^/api/internal",
            ["DevProxySetting:ForwardConfigs:1:Type"] = "Internal",
        };
        Host = AllevikApplication.CreateHost<AllevikApplicationBuildOptions>(options =>
        {
            options.ConfigureHostBuilder = (hostBuilder, _) =>
                hostBuilder.ConfigureAppConfiguration(c => c.AddInMemoryCollection(settings));
            // Port 0 lets the OS pick a free port, and the real address is read from Urls after
            // start.
            options.ConfigureWebHostBuilder = (webHostBuilder, _) => webHostBuilder.UseUrls("http://127.0.0.1:0");
            options.ConfigureHostService = (services, _, _) =>
            {
                services.AddWmsWorkContext();
                services.AddAuthentication(TestAuthHandler.SchemeName)
                    .AddScheme<AuthenticationSchemeOptions, TestAuthHandler>(TestAuthHandler.SchemeName, null);
            };
            // Adds the test assembly as an MVC application part so that its controllers are
            // routed.
            options.ConfigureMvcBuilder = (mvcBuilder, _) => mvcBuilder.AddApplicationPart(typeof(HostFixture).Assembly);
            options.ConfigureStartupInitService = _ => StartupInitCalled = true;
        }, NullLogger.Instance);
        await Host.StartAsync();
        LevelAtStart = LoggingLevelControl.LevelSwitch.MinimumLevel;
        Client = new HttpClient { BaseAddress = new Uri(((WebApplication)Host).Urls.First()) };
    }

    public async Task DisposeAsync()
    {
        Client?.Dispose();
        await Host.StopAsync();
        await Remote.StopAsync();
    }
}

/// <summary>
/// Being a collection fixture, HostFixture is built once by xUnit for all classes marked "host" and
/// disposed after the last of them.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture>
{
}

/// <summary>
/// Authenticates a request that names its user in the X-Test-User header.
/// </summary>
public class TestAuthHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "Test";

    public TestAuthHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        string user = Request.Headers["X-Test-User"];
        // Without the header the handler gives no result, leaving the request anonymous rather
        // than failed.
        if (string.IsNullOrEmpty(user))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, user), new Claim("role", "tester") }, SchemeName);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }
}

/// <summary>
/// The remote host of the dev proxy test: echoes what it got.
/// </summary>
public static class RemoteServer
{
    public static async Task<WebApplication> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Run(async context =>
        {
            using var reader = new StreamReader(context.Request.Body);
            var body = await reader.ReadToEndAsync();
            context.Response.StatusCode = 202;
            context.Response.Headers["X-Remote"] = "yes";
            // The reply is 202 with X-Remote set to "yes", and it echoes method, path, query
            // string and body, so the proxy test can see exactly what was forwarded.
            await context.Response.WriteAsync($"remote {context.Request.Method} {context.Request.Path}{context.Request.QueryString} {body}");
        });
        await app.StartAsync();
        return app;
    }
}
