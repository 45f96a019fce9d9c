/*
 * Registers FileCheckService as the singleton IFileCheckService. TryAddSingleton leaves in place
 * any implementation already registered for that interface.
 */
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace Allevik.Framework.FileChecker;

public class ServiceAutoRegister : IAllevikServiceRegister
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
    {
        // Add services to the container.
        services.TryAddSingleton<IFileCheckService, FileCheckService>();
    }
}
