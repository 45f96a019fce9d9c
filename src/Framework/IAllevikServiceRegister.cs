using Autofac;

namespace Allevik.Framework;

/// <summary>
/// Found by the type finder and called while the host's services are configured.
/// </summary>
public interface IAllevikServiceRegister
{
    void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment);
}

/// <summary>
/// The framework's own registers; they run after every IAllevikServiceRegister, sorted by Order.
/// </summary>
public interface IAllevikCoreServiceRegister
{
    int Order { get; }

    void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment);
}

/// <summary>
/// Registers straight into the Autofac container, after the service collection is populated.
/// </summary>
public interface IAllevikAdvancedServcieRegister
{
    void ConfigureContainer(ContainerBuilder containerBuilder, IConfiguration configuration, IHostEnvironment hostEnvironment);
}
