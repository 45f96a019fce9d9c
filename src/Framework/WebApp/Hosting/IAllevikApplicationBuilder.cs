/*
 * Builds the web host from an options object and a shared build context, then returns it ready to
 * run. CreateHost sets the options and the context through Singleton so service registers can read
 * them, and applies process-wide thread-pool and TLS settings. It creates the context and type
 * finder, then queues host callbacks that run in the order added: context registration and
 * validation, the ConfigureSerilog step, user services, then auto-discovered services. After Build
 * the root provider is given to the context, and startup init services and the request pipeline
 * are set up. AllevikApplicationBuildContext carries state between the steps, and Validate rejects
 * any public property left null.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using AutoMapper;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.StaticFiles;
using Newtonsoft.Json;
using Allevik.Framework.Core.NetCore.DevProxies;
using Allevik.Framework.Infrastructure;
using Allevik.Framework.Infrastructure.TypeFinders;
using Allevik.Framework.ScmRuntimes.ScmHostConfigurations;
using Allevik.Framework.ServiceProviders;
using Allevik.Framework.WebApp.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;
using System.Net;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Allevik.Framework.WebApp.Hosting;


public static class AllevikApplication
{


    /// <summary>
    /// Uses the base options type; with SCM_TXT_LOG_PATH unset the path is null, and SafeStart
    /// picks its default folder.
    /// </summary>
    public static void StartApplication(Action<AllevikApplicationBuildOptions> applicationBuildOptions = null)
    {
        string logPath = GetLogRootPathByEnv(null);
        AllevikBootstraper.SafeStart(logger =>
        {
            StartApplication<AllevikApplicationBuildOptions>(applicationBuildOptions);
        }, logPath);
    }

    /// <summary>
    /// host.Run blocks until shutdown, and anything thrown while building or running is caught and
    /// logged by SafeStart.
    /// </summary>
    public static void StartApplication<TApplicationOptions>(Action<TApplicationOptions> applicationBuildOptions = null)
        where TApplicationOptions : AllevikApplicationBuildOptions, new()
    {
        string logPath = GetLogRootPathByEnv(null);
        AllevikBootstraper.SafeStart(logger =>
        {
            logger.LogInformation("Start CreateHost");
            var host = CreateHost(applicationBuildOptions, logger);
            logger.LogInformation("Host Build Success, Start Run...");
            host.Run();
        }, logPath);
    }

    public static IHost CreateHost<TApplicationOptions>(Action<TApplicationOptions> applicationBuildAction, ILogger bootstrapLogger)
        where TApplicationOptions : AllevikApplicationBuildOptions, new()
    {
        // Options start from their defaults and the user action only mutates this instance, so a
        // default survives unless the action overwrites it.
        var applicationBuildOptions = new TApplicationOptions();
        var typeFullName = applicationBuildOptions.GetType().FullName;
        bootstrapLogger.LogInformation($@"Load Application Options from {typeFullName}");
        applicationBuildAction?.Invoke(applicationBuildOptions);
        bootstrapLogger.LogInformation("Application Options load success");
        // Both the base and the derived options singletons are set, because service registers read
        // Singleton<AllevikApplicationBuildOptions> while callers may use the derived type.
        Singleton<AllevikApplicationBuildOptions>.Instance = applicationBuildOptions;
        Singleton<TApplicationOptions>.Instance = applicationBuildOptions;


        // SetMinThreads returns false and changes nothing when a value is negative or above the
        // pool maximum; the result is only logged.
        var minThreadsSet = ThreadPool.SetMinThreads(applicationBuildOptions.WorkThreadCount, applicationBuildOptions.CompletionPortThreadCount);
        bootstrapLogger.LogInformation($@"MinThreads Set Result:{minThreadsSet}, {nameof(applicationBuildOptions.WorkThreadCount)}:{applicationBuildOptions.WorkThreadCount} {nameof(applicationBuildOptions.CompletionPortThreadCount)}:{applicationBuildOptions.CompletionPortThreadCount}");

        // This process-wide setting is applied before the host exists, and the default enables TLS
        // 1.0 through 1.3.
        ServicePointManager.SecurityProtocol = applicationBuildOptions.SecurityProtocol;
        bootstrapLogger.LogInformation($@"Set SecurityProtocol to {applicationBuildOptions.SecurityProtocol}");

        bootstrapLogger.LogInformation("Start create HostBuilder");

        // No arguments are passed, so command-line values do not reach the host configuration.
        var builder = WebApplication.CreateBuilder();
        var hostBuilder = builder.Host;
        var webHostBuilder = builder.WebHost;

        bootstrapLogger.LogInformation("Start create AllevikApplicationBuildContext");
        // Items must be non-null here, because Validate later rejects any public property that is
        // still null.
        var allevikApplicationBuildContext = new AllevikApplicationBuildContext()
        {
            BootstrapLogger = bootstrapLogger,
            Items = new Dictionary<string, object>()
        };
        // Set before anything reads it, because the ConfigureServices callbacks and the service
        // registers fetch the bootstrap logger through this singleton.
        Singleton<AllevikApplicationBuildContext>.Instance = allevikApplicationBuildContext;
        // Must run before ConfigureServices callbacks: it creates the AllevikContext and
        // Singleton<ITypeFinder>, which the callbacks below register and use.
        hostBuilder.AllevikApplicationConfig(allevikApplicationBuildContext);
        bootstrapLogger.LogInformation("AllevikApplicationBuildContext was created");

        if (applicationBuildOptions.UseAutofacContainer)
        {
            bootstrapLogger.LogInformation("Use Autofac Container");
            // The factory is only recorded here and is used at Build to create the root provider;
            // without it the built-in container is used.
            hostBuilder.UseServiceProviderFactory(new AllevikServcieProviderFactory());
        }
        else
        {
            bootstrapLogger.LogInformation("Use Default Container(ServiceCollction)");
        }

        bootstrapLogger.LogInformation("Invoke Custom HostBuilder Logic");
        // By now the context holds the bootstrap logger, the AllevikContext and the type finder,
        // so the user hook can use them; Configuration and HostEnvironment are still null at this
        // point.
        applicationBuildOptions.ConfigureHostBuilder?.Invoke(hostBuilder, allevikApplicationBuildContext);
        bootstrapLogger.LogInformation("Custom HostBuilder Logic invoke completed");

        //对宿主的配置这里做一次补充, 因为有部分逻辑依赖IConfiguration先进行初始化
        hostBuilder.ConfigureServices((hostBuilderContext, services) =>
        {
            //为Singleton<ITypeFinder>.Instance类型注册一个单例实例, 因为有部分单例与容器初始化无关, 但是与type的发现相关, 例如ScmTypeFinderHelper
            services.AddSingleton(Singleton<ITypeFinder>.Instance);
            var backlogger = Singleton<AllevikApplicationBuildContext>.Instance.BootstrapLogger;
            // Configuration and HostEnvironment are only set here, from the host context, so
            // Validate must come after them; if either is missing it throws NullReferenceException
            // naming the property.
            allevikApplicationBuildContext.HostEnvironment = hostBuilderContext.HostingEnvironment;
            allevikApplicationBuildContext.Configuration = hostBuilderContext.Configuration;
            services.AddSingleton(Singleton<AllevikApplicationBuildContext>.Instance);
            // This registers the same FeatureSwitch instance the context holds, so later changes
            // to the context's switches are also seen through the container.
            services.AddSingleton(Singleton<AllevikApplicationBuildContext>.Instance.FeatureSwitch);
            allevikApplicationBuildContext.Validate();
            backlogger.LogInformation("AllevikApplicationBuildContext inited, IConfiguration is ready");
        });


        // The syslog subfolder is appended only when SCM_TXT_LOG_PATH is set; otherwise
        // ConfigureSerilog receives null.
        var logPath = GetLogRootPathByEnv("syslog");
        hostBuilder.ConfigureSerilog(logPath);

        // Added after the framework registrations and before auto-discovery, so user services sit
        // between them in the collection.
        hostBuilder.ConfigureServices((hostBuilderContext, services) =>
        {
            var backlogger = Singleton<AllevikApplicationBuildContext>.Instance.BootstrapLogger;
            backlogger.LogInformation("Invoke Custom ConfigureHostService Logic");
            applicationBuildOptions.ConfigureHostService?.Invoke(services, allevikApplicationBuildContext, hostBuilderContext);
            backlogger.LogInformation("Custom ConfigureHostService Logic invoke completed");
        });

        // With no arguments this binds to the private extension below, not to the host's own
        // ConfigureServices.
        hostBuilder.ConfigureServices();


        webHostBuilder.ConfigureWebHostBuilder(allevikApplicationBuildContext, applicationBuildOptions);

        // Build applies the provider factory and creates the service provider from everything
        // registered above.
        var webApp = builder.Build();

        //使用Host Build Services产生并返回host之前初始化IAllevikContext.RootServiceProvider
        (AllevikContexts.Context as AllevikContext).InitRootServiceProvider(webApp.Services);

        bootstrapLogger.LogInformation("Create Host Completed, Start Build...");
        // WebApplication is also an IApplicationBuilder, so the pipeline extension applies to it
        // directly.
        ConfigureInitServiceAndRequestPipline(webApp, applicationBuildOptions);

        return webApp;
    }



    /// <summary>
    /// Throws when BootstrapLogger is null. Otherwise it creates the context object, registers it
    /// through AllevikContexts and creates one DefaultTypeFinder shared by Singleton and the build
    /// context.
    /// </summary>
    internal static void AllevikApplicationConfig(this IHostBuilder hostBuilder, AllevikApplicationBuildContext allevikApplicationBuildContext)
    {
        if (allevikApplicationBuildContext.BootstrapLogger == null)
        {
            throw new NullReferenceException("BootstrapLogger没有初始化");
        }
        var bootstrapLogger = allevikApplicationBuildContext.BootstrapLogger;
        bootstrapLogger.LogDebug("Create AllevikContext");
        var allevikContext = new AllevikContext(allevikApplicationBuildContext.BootstrapLogger);
        allevikApplicationBuildContext.AllevikContext = allevikContext;
        AllevikContexts.CreateAllevikContext(allevikContext);
        bootstrapLogger.LogDebug("AllevikContexts.Context was created");

        bootstrapLogger.LogDebug("Create ITypeFinder");
        Singleton<ITypeFinder>.Instance = new DefaultTypeFinder();
        allevikApplicationBuildContext.TypeFinder = Singleton<ITypeFinder>.Instance;
        bootstrapLogger.LogDebug("Singleton<ITypeFinder>.Instance is ready");
    }


    /// <summary>
    /// Startup init configuration is invoked before the request pipeline. Both calls use the global
    /// context cast to AllevikContext, one with the user's ConfigureStartupInitService delegate and
    /// the other with the whole options object.
    /// </summary>
    private static void ConfigureInitServiceAndRequestPipline<TApplicationBuildOptions>(this IApplicationBuilder applicationBuilder,
        TApplicationBuildOptions allevikApplicationBuildOptions)
        where TApplicationBuildOptions : AllevikApplicationBuildOptions, new()
    {
        var backlogger = Singleton<AllevikApplicationBuildContext>.Instance.BootstrapLogger;
        backlogger.LogInformation("Invoke ConfigureStartupInitService");
        (AllevikContexts.Context as AllevikContext).ConfigureStartupInitService(applicationBuilder, allevikApplicationBuildOptions.ConfigureStartupInitService);
        backlogger.LogInformation("ConfigureStartupInitService invoke completed");
        backlogger.LogInformation("Invoke ConfigureRequestPipeline");
        (AllevikContexts.Context as AllevikContext).ConfigureRequestPipeline(applicationBuilder, allevikApplicationBuildOptions);
        backlogger.LogInformation("ConfigureRequestPipeline invoke completed");
    }

    private static void ConfigureServices(this IHostBuilder hostBuilder)
    {
        // Queued after the user service callback, so auto-discovered registrations come last and
        // can rely on the context filled in by the earlier callbacks.
        hostBuilder.ConfigureServices((context, services) =>
        {
            var backlogger = Singleton<AllevikApplicationBuildContext>.Instance.BootstrapLogger;
            backlogger.LogInformation("ConfigureService(WebHostBuilder.ConfigureServcies) for Auto Discovered Service");
            //实际的Service初始化
            (AllevikContexts.Context as AllevikContext).ConfigureServices(
                services,
                Singleton<AllevikApplicationBuildContext>.Instance);
            backlogger.LogInformation("Auto Discovered Service configure completed");
        });
    }

    public static void ConfigureWebHostBuilder(this IWebHostBuilder webHostBuilder, AllevikApplicationBuildContext allevikApplicationBuildContext, AllevikApplicationBuildOptions allevikApplicationBuildOptions)
    {
        var bootstrapLogger = allevikApplicationBuildContext.BootstrapLogger;
        // Runs when the Kestrel options are built. MaxRequestBodySize is read from host
        // configuration in megabytes and falls back to 100 when unset, so 100 becomes
        // 100*1024*1024 = 104,857,600 bytes, computed in long.
        webHostBuilder.ConfigureKestrel((context, options) =>
        {
            var hostConfiguration = new DefaultScmHostConfiguration(context.Configuration);
            long megabytes = hostConfiguration.MaxRequestBodySize ?? 100;
            var maxRequestBodySize = megabytes * 1024L * 1024L;
            options.Limits.MaxRequestBodySize = maxRequestBodySize; // if don't set default value is: 30 MB
        });
        bootstrapLogger.LogInformation("Invoke Custom ConfigureWebHostBuilder Logic");
        // Either the options or their delegate may be null, and then only the log lines run.
        allevikApplicationBuildOptions?.ConfigureWebHostBuilder?.Invoke(webHostBuilder, allevikApplicationBuildContext);
        bootstrapLogger.LogInformation("Custom ConfigureWebHostBuilder Logic invoke completed");
    }

    /// <summary>
    /// Returns SCM_TXT_LOG_PATH with logFolder appended when both are non-blank, so /logs and
    /// syslog give /logs/syslog on Unix. An unset variable yields null, and a blank folder returns
    /// the variable unchanged.
    /// </summary>
    public static string? GetLogRootPathByEnv(string? logFolder)
    {
        var logPath = Environment.GetEnvironmentVariable("SCM_TXT_LOG_PATH");
        if (!string.IsNullOrWhiteSpace(logPath) && !string.IsNullOrWhiteSpace(logFolder))
        {
            logPath = Path.Combine(logPath, logFolder);
        }
        return logPath;
    }
}

/// <summary>
/// Mutable state shared across the build. CreateHost and AllevikApplicationConfig fill it in step
/// by step, it is set through Singleton, and it is registered as a singleton in the container.
/// </summary>
public class AllevikApplicationBuildContext
{
    public AllevikContext AllevikContext { get; internal set; }

    /// <summary>
    /// Being internal, this property is not seen by GetProperties in Validate, so a null TypeFinder
    /// passes validation.
    /// </summary>
    internal ITypeFinder TypeFinder { get; set; }

    public IConfiguration Configuration { get; internal set; }

    public IHostEnvironment HostEnvironment { get; internal set; }

    public ILogger BootstrapLogger { get; internal set; }

    public AllevikApplicationFeatureSwitch FeatureSwitch { get; internal set; }

    public Dictionary<string, object> Items { get; internal set; }

    public AllevikApplicationBuildContext()
    {
        // Created here so it is never null when Validate and the container registration read it.
        this.FeatureSwitch = new AllevikApplicationFeatureSwitch();
    }


    /// <summary>
    /// 如果各个组件任意一个没有初始化, 则抛出异常
    /// </summary>
    /// <exception cref="NullReferenceException"></exception>
    internal void Validate()
    {
        // GetProperties without flags returns only public properties, and the first null one found
        // throws.
        var propertyInfos = this.GetType().GetProperties();
        foreach (var propertyInfo in propertyInfos)
        {
            if (propertyInfo.GetValue(this) == null)
            {
                throw new NullReferenceException($"{propertyInfo.Name}没有初始化");
            }
        }
    }
}

/// <summary>
/// 1. 第一阶段只初始化IHostBuilder, 用于Scm和ILogger的配置
/// 2. 第二阶段在Scm.IHostBuilder.ConfigureService callback初始化各个其它注入组件type类型
/// 3. 第三阶段, 也许可以省去, 因为没什么用
/// 4. 所有的组件实例都记录在AllevikContext上下文中
/// </summary>
public class AllevikApplicationBuildOptions
{
    /// <summary>
    /// The host, service, web host and MVC hooks are invoked with ?.Invoke, so leaving one null
    /// skips it.
    /// </summary>
    public Action<IHostBuilder, AllevikApplicationBuildContext> ConfigureHostBuilder { get; set; }
    /// <summary>
    /// 给自己的bootstrap服务提供的接口, 不是给自动服务注册扫描的, 只包含用户自己定制的service, autofac或者di都可以
    /// </summary>
    public Action<IServiceCollection, AllevikApplicationBuildContext, HostBuilderContext> ConfigureHostService { get; set; }
    public Action<IWebHostBuilder, AllevikApplicationBuildContext> ConfigureWebHostBuilder { get; set; }
    public Action<MvcOptions, AllevikApplicationBuildContext> ConfigureMvcOptions { get; set; }
    public Action<IMvcBuilder, AllevikApplicationBuildContext> ConfigureMvcBuilder { get; set; }
    /// <summary>
    /// Passed after Build to AllevikContext.ConfigureStartupInitService together with the
    /// application builder.
    /// </summary>
    public Action<IServiceProvider> ConfigureStartupInitService { get; set; }
    public Action<IEndpointRouteBuilder> EndpointRouteBuilder { get; set; }
    /// <summary>
    /// Both counts go to ThreadPool.SetMinThreads in CreateHost before the host is built.
    /// </summary>
    public int WorkThreadCount { get; set; } = 1000;//Oct 2020  DefaultThreadPool ExecuteTask;Must Set To Higher Number Than Default 8.
    public int CompletionPortThreadCount { get; set; } = 1000;//Default is 8

    /// <summary>
    /// 使用Autofac替换Microsoft的ServiceCollection容器
    /// </summary>
    public bool UseAutofacContainer { get; set; } = true;

    /*
     TLS 1.0(SChannel) connections are not supported
     原因是新库强制TLS1.2, Win7默认不支持
    */
    public SecurityProtocolType SecurityProtocol { get; set; } = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
}

/// <summary>
/// 灰度功能开关
/// </summary>
public class AllevikApplicationFeatureSwitch
{
    /// <summary>
    /// There is one instance per build context and it is registered as a singleton, so the
    /// container returns these defaults unless they are changed on the context.
    /// </summary>
    public bool IsEnableNotRegisteredTypeReslove { get; set; } = true;
    public bool IsUseWorkContextCacheForPerRequestData { get; set; } = false;

    public bool IsDetectLocalizationFromClientRequest { get; set; } = true;
}
