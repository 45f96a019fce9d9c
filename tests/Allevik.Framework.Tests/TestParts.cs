/*
 * Supplies the test app's parts. These are registers that add empty marker services through
 * IServiceCollection or Autofac, an MVC options setter, a class that carries only a
 * scoped-dependency marker, an AutoMapper profile, and a controller whose routes the middleware
 * tests call. A marker's presence in the container shows that its register ran. The controller
 * reports request state, reads bodies, echoes input, throws, waits 3 seconds or returns 503, so
 * the pipeline's handling of each case can be seen.
 */
using Allevik.Framework.DependencyManagements;
using Allevik.Framework.WebApp;
using Autofac;
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Allevik.Framework.Tests;

// The app's parts that the framework finds by itself in this assembly.

public class CoreRegisteredService { }
public class StandardRegisteredService { }
public class AutofacRegisteredService { }

public class TestCoreServiceRegister : IAllevikCoreServiceRegister
{
    public int Order => 5;
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
        => services.AddSingleton<CoreRegisteredService>();
}

public class TestServiceRegister : IAllevikServiceRegister
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
        => services.AddSingleton<StandardRegisteredService>();
}

public class TestAdvancedServiceRegister : IAllevikAdvancedServcieRegister
{
    public void ConfigureContainer(ContainerBuilder containerBuilder, IConfiguration configuration, IHostEnvironment hostEnvironment)
        => containerBuilder.RegisterType<AutofacRegisteredService>().SingleInstance();
}

public class TestMvcOptionsConfig : IAllevikMvcOptionsConfig
{
    /// <summary>
    /// 123 differs from MVC's default of 200, so finding it shows this config was applied.
    /// </summary>
    public int Order => 1;
    public void ConfigureMvcOptions(MvcOptions options, IConfiguration configuration, IHostEnvironment hostEnvironment)
        => options.MaxModelValidationErrors = 123;
}

public interface IDiscoveredService { }
/// <summary>
/// No register in this file adds this class. It carries only IScopedDependency besides
/// IDiscoveredService.
/// </summary>
public class DiscoveredService : IDiscoveredService, IScopedDependency { }

public class MapSource { public string Name { get; set; } }
public class MapTarget { public string Name { get; set; } }
/// <summary>
/// Name maps to Name by matching names, with no member configuration.
/// </summary>
public class TestProfile : Profile
{
    public TestProfile() => CreateMap<MapSource, MapTarget>();
}

[ApiController]
public class TestController : ControllerBase
{
    /// <summary>
    /// Same shows whether one object is both the reader and the setter of the request's work
    /// context, and Type names its concrete class.
    /// </summary>
    [HttpGet("/test/work_context")]
    public object WorkContext([FromServices] IWorkContext workContext, [FromServices] IWorkContextSetter setter)
        => new { workContext.ContextId, Same = ReferenceEquals(workContext, setter), Type = workContext.GetType().Name };

    [HttpGet("/test/session")]
    public object Session([FromServices] IRequestSession session) => new { session.Scheme, session.Host, session.ClientIp };

    [HttpPost("/test/body")]
    public async Task<string> Body()
    {
        // Returns the body length in characters as text, so a test can see the whole body reached
        // the action.
        using var reader = new StreamReader(Request.Body);
        return (await reader.ReadToEndAsync()).Length.ToString();
    }

    [HttpGet("/test/throw")]
    public object Throw() => throw new InvalidOperationException("thrown by the action");

    [HttpGet("/test/slow")]
    public async Task<string> Slow()
    {
        // The 3000 ms wait is what the statistics test polls for while the request runs, and later
        // finds as a MaxDuration of 3000 or more.
        await Task.Delay(3000);
        return "slow";
    }

    /// <summary>
    /// Handles four verbs on one route and returns the method, the X-Api header, cookie c and the
    /// raw body.
    /// </summary>
    [AcceptVerbs("GET", "POST", "PUT", "DELETE", Route = "/test/echo")]
    public async Task<ApiEcho> Echo()
    {
        using var reader = new StreamReader(Request.Body);
        return new ApiEcho
        {
            Method = Request.Method,
            Header = Request.Headers["X-Api"],
            Cookie = Request.Cookies["c"],
            Body = await reader.ReadToEndAsync()
        };
    }

    [HttpGet("/test/fail")]
    public IActionResult Fail() => StatusCode(503);

    /// <summary>
    /// Two routes share this handler, and both return local.
    /// </summary>
    [HttpGet("/api/internal/ping")]
    [HttpGet("/api/local/ping")]
    public string Ping() => "local";
}

public class ApiEcho
{
    public string Method { get; set; }
    public string Header { get; set; }
    public string Cookie { get; set; }
    public string Body { get; set; }
}
