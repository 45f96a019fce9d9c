/*
 * Exercises the shared, started host from end to end. It covers which registers ran, the mapper,
 * runtime settings, request sessions behind forwarded headers, and per-request work contexts and
 * their nesting. It also checks authentication, diagnostic endpoints, the request body limit and
 * SafeStart's exit codes. Tests reach the host through its service provider or over HTTP with the
 * fixture's client, so all of them depend on HostFixture's settings and registrations.
 */
using Allevik.Framework.Core.StandardLib.ScmRuntimes;
using Allevik.Framework.TenantWorkContexts;
using Allevik.Framework.WebApp.Hosting;
using Allevik.Framework.WorkContexts;
using Allevik.Framework.WorkContexts.TenantWorkContexts;
using Allevik.Framework.WorkContexts.TenantWorkContexts.WorkContextProperties;
using Allevik.Framework.WorkContexts.WmsWorkContexts;
using AllevikApp;
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Serilog.Events;
using Xunit;

namespace Allevik.Framework.Tests;

[Collection("host")]
public class HostTests
{
    private readonly HostFixture _fixture;

    public HostTests(HostFixture fixture) => _fixture = fixture;

    private IServiceProvider Services => _fixture.Host.Services;

    [Fact]
    public void Host_runs_every_kind_of_register_and_the_startup_callback()
    {
        // One service per kind of register (core, standard, Autofac and discovered) shows that
        // each kind ran while the host was built.
        Assert.NotNull(Services.GetService<CoreRegisteredService>());
        Assert.NotNull(Services.GetService<StandardRegisteredService>());
        Assert.NotNull(Services.GetService<AutofacRegisteredService>());
        using var scope = Services.CreateScope();
        Assert.IsType<DiscoveredService>(scope.ServiceProvider.GetService<IDiscoveredService>());
        // 123 differs from the MVC default of 200, so it shows that app-supplied MVC options
        // reached the host.
        Assert.Equal(123, Services.GetRequiredService<IOptions<MvcOptions>>().Value.MaxModelValidationErrors);
        Assert.True(_fixture.StartupInitCalled);
        // This is true only if the app's pipeline register ran after both framework middlewares
        // had been added.
        Assert.True(AppRequestPiplineRegister.FoundFrameworkHandlers);
        Assert.Equal(LogEventLevel.Error, _fixture.LevelAtStart);
    }

    [Fact]
    public void Mapper_maps_with_the_apps_profiles()
    {
        var target = AllevikContexts.Context.Mapper.Map<MapTarget>(new MapSource { Name = "x" });
        Assert.Equal("x", target.Name);
        Assert.Same(AllevikContexts.Context.Mapper, Services.GetRequiredService<IMapper>());
    }

    [Fact]
    public void Runtime_reads_the_host_settings()
    {
        var runtime = Services.GetRequiredService<IScmRuntime>();
        Assert.Equal(1, runtime.HostConfiguration.MaxRequestBodySize);
        Assert.Equal(Environment.ProcessId, runtime.ServerEnvironment.ProcessId);
    }

    [Fact]
    public async Task Request_session_takes_forwarded_headers()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/test/session");
        request.Headers.Add("X-Forwarded-Proto", "https");
        request.Headers.Add("X-Forwarded-Host", "shop.example");
        request.Headers.Add("X-Real-IP", "198.51.100.7");
        // The endpoint reports the session's scheme, host and client IP, which are expected to
        // come from the forwarded headers rather than from the connection.
        var json = JObject.Parse(await (await _fixture.Client.SendAsync(request)).Content.ReadAsStringAsync());
        Assert.Equal("https", (string)json["scheme"]);
        Assert.Equal("shop.example", (string)json["host"]);
        Assert.Equal("198.51.100.7", (string)json["clientIp"]);
    }

    [Fact]
    public async Task Work_context_is_one_object_per_request()
    {
        var first = JObject.Parse(await _fixture.Client.GetStringAsync("/test/work_context"));
        var second = JObject.Parse(await _fixture.Client.GetStringAsync("/test/work_context"));
        // "same" says the work context resolved twice within one request was a single object. The
        // differing ids across two requests show a new context per request.
        Assert.True((bool)first["same"]);
        Assert.Equal(nameof(WmsWorkContext), (string)first["type"]);
        Assert.NotEqual((string)first["contextId"], (string)second["contextId"]);
    }

    [Fact]
    public void Context_attached_inside_another_inherits_and_gives_it_back()
    {
        using var scope = Services.CreateScope();
        var provider = scope.ServiceProvider;
        var outer = provider.AttachWorkContextForCurrentScope("outer");
        provider.GetRequiredService<IWorkContextSetter>().SetTenant(new WorkContextTenantInfo { Ttid = "T1" });
        // The inner context is attached while outer is current and is expected to inherit the
        // tenant T1 set on outer.
        var inner = provider.AttachWorkContextForCurrentScope("inner");
        var innerContext = provider.GetRequiredService<IWmsWorkContext>();
        Assert.Same(inner, innerContext);
        Assert.Equal("T1", innerContext.Tenant.Ttid);
        // Disposing removes one level at a time: outer becomes current again first, and after the
        // second call none is left.
        provider.DisposeCurrentWorkContext();
        Assert.Same(outer, AllevikContexts.Context.CurrentWorkContext);
        provider.DisposeCurrentWorkContext();
        Assert.Null(AllevikContexts.Context.CurrentWorkContext);

        IWorkContextCoreFactory factory = new DefaultWorkContextFactory();
        var parent = (DefaultWorkContext)factory.CreateWorkContext(provider, "p", null);
        parent.SetTenant(new WorkContextTenantInfo { Ttid = "T2" });
        // A child made with a parent shares the parent's Tenant object but keeps its own id.
        var child = (DefaultWorkContext)factory.CreateWorkContext(provider, "c", parent);
        Assert.Same(parent.Tenant, child.Tenant);
        Assert.Equal("c", child.ContextId);
    }

    [Fact]
    public async Task Auth_info_shows_the_authenticated_user()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/fwdev/auth_info");
        request.Headers.Add("X-Test-User", "alice");
        var response = await _fixture.Client.SendAsync(request);
        var json = JObject.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal("alice", (string)json["Identity"]["Name"]);
        Assert.True((bool)json["Identity"]["IsAuthenticated"]);
        Assert.NotNull(json["WorkContextId"]);
    }

    [Fact]
    public async Task Memory_report_is_json()
    {
        var json = JObject.Parse(await _fixture.Client.GetStringAsync("/api/system/memory"));
        Assert.True((long)json["TotalMemoryBytes"] > 0);
    }

    [Fact]
    public async Task Body_over_the_configured_limit_is_refused()
    {
        var small = await _fixture.Client.PostAsync("/test/body", new StringContent(new string('a', 1000)));
        Assert.Equal("1000", await small.Content.ReadAsStringAsync());
        // 2 MiB of zeros is refused while the 1000 bytes were echoed back. The refusal may show as
        // status 413 or as a "too large" text, and either one is accepted.
        var response = await _fixture.Client.PostAsync("/test/body", new ByteArrayContent(new byte[2 * 1024 * 1024]));
        var text = await response.Content.ReadAsStringAsync();
        Assert.NotEqual("2097152", text);
        Assert.True((int)response.StatusCode == 413 || text.Contains("too large"), text);
    }

    [Fact]
    public void SafeStart_turns_a_startup_failure_into_exit_code_1()
    {
        var logPath = Path.Combine(Path.GetTempPath(), "allevik-boot-" + Guid.NewGuid().ToString("N"));
        // A startup callback that throws makes SafeStart return 1 instead of propagating the
        // exception; one that returns gives 0.
        Assert.Equal(1, AllevikBootstraper.SafeStart(_ => throw new InvalidOperationException("boom"), logPath));
        Assert.Equal(0, AllevikBootstraper.SafeStart(_ => { }, logPath));
    }
}
