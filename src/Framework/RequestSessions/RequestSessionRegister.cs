/*
 * Registers DefaultRequestSession as the scoped IRequestSession. TryAddScoped leaves any
 * IRequestSession registered earlier in place, so a custom session registered beforehand takes
 * precedence.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Allevik.Framework.WebApp;

namespace Allevik.Framework.RequestSessions
{
    public class RequestSessionRegister : IAllevikCoreServiceRegister
    {
        public int Order => int.MaxValue;

        public void ConfigureServices(IServiceCollection services, IConfiguration configuration,
            IHostEnvironment? hostEnvironment)
        {
            services.TryAddScoped<IRequestSession, DefaultRequestSession>();
        }
    }
}
