using Autofac;
using Autofac.Extensions.DependencyInjection;
using Allevik.Framework.Infrastructure;
using Allevik.Framework.WebApp.Hosting;

namespace Allevik.Framework.ServiceProviders;

/// <summary>
/// Autofac container for the host; after the service collection is populated, the
/// IAllevikAdvancedServcieRegister implementations register into the container.
/// </summary>
public class AllevikServcieProviderFactory : IServiceProviderFactory<ContainerBuilder>
{
    private readonly AutofacServiceProviderFactory _autofacFactory = new(containerBuilder =>
        (AllevikContexts.Context as AllevikContext).AdvancedServiceRegister(containerBuilder, Singleton<AllevikApplicationBuildContext>.Instance));

    public ContainerBuilder CreateBuilder(IServiceCollection services) => _autofacFactory.CreateBuilder(services);

    public IServiceProvider CreateServiceProvider(ContainerBuilder containerBuilder) => _autofacFactory.CreateServiceProvider(containerBuilder);
}
