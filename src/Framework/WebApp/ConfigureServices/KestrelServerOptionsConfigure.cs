/*
 * Service register with Order 0 that lets request and response bodies be read and written
 * synchronously under both Kestrel and IIS in-process hosting, where such calls otherwise throw
 * InvalidOperationException.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Allevik.Framework.ScmRuntimes.ScmHostConfigurations;
using Allevik.Framework.Core.NetCore.DevProxies;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.IIS.Core;
namespace Allevik.Framework.WebApp.ConfigureServices;

public class KestrelServerOptionsConfigure : IAllevikCoreServiceRegister
{
    public int Order => 0;
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
    {
        services.Configure<KestrelServerOptions>(x =>
        {
            x.AllowSynchronousIO = true;
        })
        .Configure<IISServerOptions>(x =>
        {
            x.AllowSynchronousIO = true;
        });
    }
}
