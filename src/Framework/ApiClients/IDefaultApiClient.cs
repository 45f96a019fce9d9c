/*
 * Registers the named default HttpClient and binds IDefaultApiClient to DefaultApiClient as a
 * transient service.
 */
using Allevik.Framework.HttpClients;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Allevik.Framework.ApiClients;

/// <summary>
/// The JSON API client on the factory's default HttpClient.
/// </summary>
public interface IDefaultApiClient : IApiClient
{
}

public class ApiClientServiceRegister : IAllevikCoreServiceRegister
{
    public int Order => 0;

    public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
    {
        services.AddHttpClient(NamedHttpClients.Default);
        // TryAdd leaves in place any IDefaultApiClient registered earlier, and core registers run
        // after application registers, so an application's own binding wins.
        services.TryAddTransient<IDefaultApiClient, DefaultApiClient>();
    }
}
