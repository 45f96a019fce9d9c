/*
 * Exposes the static AutoMapper mapper through dependency injection as the IMapper singleton,
 * unless IMapper is already registered.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using AutoMapper;
using Allevik.Framework;

namespace Allevik.Framework.WebApp.ConfigureServices
{
    /// <summary>
    /// autoMapper 配置
    /// </summary>
    public class AutoMapperConfigure : IAllevikCoreServiceRegister
    {
        public int Order => 0;

        public void ConfigureServices(IServiceCollection services, IConfiguration configuration,
            IHostEnvironment hostEnvironment)
        {
            // The factory runs on first resolution and returns whatever
            // AutoMapperConfiguration.Mapper holds at that moment. The container then caches it
            // for every later request.
            services.TryAddSingleton<IMapper>(sp =>
            {
                return AutoMapperConfiguration.Mapper;
            });
        }
    }
}
