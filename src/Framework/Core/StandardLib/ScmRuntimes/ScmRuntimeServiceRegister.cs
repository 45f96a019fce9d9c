/*
 * Registers the default Scm host configuration, server environment and runtime as singletons. Each
 * is added only if nothing is registered yet for its interface, so earlier registrations take
 * precedence.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Allevik.Framework.ScmRuntimes.ScmHostConfigurations;
using Allevik.Framework.ScmRuntimes.ServerEnvironments;

namespace Allevik.Framework.Core.StandardLib.ScmRuntimes
{
    public class ScmRuntimeServiceRegister : Allevik.Framework.IAllevikCoreServiceRegister
    {
        /// <summary>
        /// Fixed order value 0, the same as the AutoMapper register.
        /// </summary>
        public int Order => 0;

        public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
        {
            services.TryAddSingleton<IScmHostConfiguration, DefaultScmHostConfiguration>();
            services.TryAddSingleton<IScmServerEnvironment, DefaultScmServerEnvironment>();
            // The runtime depends on the two services above. Singletons are resolved on first
            // request, so the order of these registrations does not matter.
            services.TryAddSingleton<IScmRuntime, DefaultScmRuntime>();
        }
    }
}
