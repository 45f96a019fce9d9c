/*
 * Service register with Order 0 that adds IHttpContextAccessor to the container and hands the
 * configuration to AddDevProxy, which sets up the dev proxy services from it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Allevik.Framework.ScmRuntimes.ScmHostConfigurations;
using Allevik.Framework.Core.NetCore.DevProxies;
using Microsoft.AspNetCore.Server.Kestrel.Core;
namespace Allevik.Framework.WebApp.ConfigureServices;

public class CommonServiceRegister : IAllevikCoreServiceRegister
{
    public int Order => 0;
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
    {
        services.AddHttpContextAccessor();

        services.AddDevProxy(configuration);
    }
}
