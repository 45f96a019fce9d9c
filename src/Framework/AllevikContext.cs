/*
 * Drives the application lifecycle around one root service provider. During service configuration
 * it registers itself as the IAllevikContext singleton and runs every discovered service register,
 * then the Autofac registers. During app configuration it builds the request pipeline from
 * discovered pipeline registers, grouped by stage. Register types are found through the
 * ITypeFinder singleton and created with Activator.CreateInstance, so each one needs a
 * parameterless constructor. The root provider must be stored through a constructor,
 * SetRootServiceProvider or InitRootServiceProvider before RootServiceProvider, Mapper or any
 * work-context member is read, because until then those getters throw.
 */
namespace Allevik.Framework;

using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using AutoMapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Authentication;
using Allevik.Framework.DependencyManagements;
using Allevik.Framework.Infrastructure;
using Allevik.Framework.Infrastructure.TypeFinders;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Allevik.Framework.WebApp.Hosting;
using Allevik.Framework.WebApp.Middleware;
using Allevik.Framework.WorkContexts;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
/// <summary>
/// AllevikContext is Simple implementation of configuration based lifecycle pipline implementation.
/// </summary>
public sealed class AllevikContext : IAllevikContext
{
    #region Fields

    /// <summary>
    /// Thrown by RootServiceProvider while _serviceProvider is still null.
    /// </summary>
    private const string ServiceProviderNotReadyErrorMessage =
        "当前阶段ServiceProvider还没有初始化,出现的情况是ServcieConfigure还没有完成, 请确认您的使用阶段, 如有不符合的情况请联系框架部门协助分析";
    /// <summary>
    /// Holds the root provider and is null until a setter runs. SetRootServiceProvider refuses to
    /// replace it, while InitRootServiceProvider assigns it every time it is called.
    /// </summary>
    private IServiceProvider _serviceProvider = null;

    #endregion

    #region Properties

    /// <summary>
    /// Throws ApplicationException instead of returning null, so a caller that reads it too early
    /// sees the wrong-phase error at once rather than a NullReferenceException later.
    /// </summary>
    public IServiceProvider RootServiceProvider
    {
        get
        {
            if(_serviceProvider == null)
            {
                throw new ApplicationException(ServiceProviderNotReadyErrorMessage);
            }
            else
            {
                return _serviceProvider;
            }
        }
    }

    /// <summary>
    /// Returns null when no work context is attached to the current flow. It still throws while the
    /// root provider is unset, because CurrentWorkContext goes through RootServiceProvider.
    /// </summary>
    public IServiceProvider ScopedServiceProvider => CurrentWorkContext?.ServiceProvider;

    /// <summary>
    /// Does the same lookup as ScopedServiceProvider, but a missing work context becomes an
    /// ApplicationException, for callers that cannot go on outside a request or an explicit scope.
    /// </summary>
    public IServiceProvider GetRequiredScopedServiceProvider()
    {
        var result = CurrentWorkContext?.ServiceProvider;
        if(result == null)
            throw new ApplicationException("当前上下文不存在WorkContext");
        return result;
    }

    /// <summary>
    /// Resolves IMapper from the root provider on every read and does not cache it. A resolution
    /// error is wrapped in a general Exception, and an unregistered mapper raises
    /// NotSupportedException, so callers never receive null.
    /// </summary>
    public IMapper Mapper
    {
        get
        {
            if(RootServiceProvider == null)
                throw new NotSupportedException("RootServiceProvider未初始化");
            IMapper result = null;
            try
            {
                result = RootServiceProvider.GetService<IMapper>();
            }
            catch(Exception ex)
            {
                throw new Exception("IMapper初始化异常", ex);
            }

            if(result == null)
                throw new NotSupportedException("Mapper未初始化");
            return result;
        }
    }

    public ILogger BootstrapLogger { get; internal set; }

    #endregion

    #region Work Context

    /// <summary>
    /// Resolved through an extension on the root provider, so reading it before the root provider
    /// is set throws the not-ready ApplicationException.
    /// </summary>
    public IWorkContextCore CurrentWorkContext => RootServiceProvider.GetCurrentWorkContext();

    public TWorkContxt GetCurrentWorkContxt<TWorkContxt>()
        where TWorkContxt : IWorkContextCore
    {
        return RootServiceProvider.GetCurrentWorkContext<TWorkContxt>();
    }

    #endregion

    #region ServiceConfigure

    /// <param name="bootstreapLogger">bootstrapLogger is the logger used for bootstrap</param>
    public AllevikContext(ILogger bootstreapLogger)
    {
        BootstrapLogger = bootstreapLogger;
    }

    /// <param name="bootstreapLogger">bootstrapLogger is the logger used for bootstrap</param>
    public AllevikContext(ILogger bootstreapLogger, IServiceProvider serviceProvider) : this(bootstreapLogger)
    {
        // Goes through SetRootServiceProvider, so a provider given here cannot later be replaced
        // through that method.
        SetRootServiceProvider(serviceProvider);
    }

    internal void SetRootServiceProvider(IServiceProvider serviceProvider)
    {
        // A second call throws, so the first provider stored stays the root.
        if(_serviceProvider != null)
            throw new ApplicationException("RootServiceProvider已经初始化");
        _serviceProvider = serviceProvider;
    }

    #region Service Register

    /// <summary>
    /// Registration order: this instance as the IAllevikContext singleton, then interface-based
    /// auto-discovery over the finder's assemblies, then the application's IAllevikServiceRegister
    /// types, then those in the framework namespace, and last the ordered core registers. In the
    /// default container a single-service lookup returns the last registration of a type, so a
    /// framework registration added later takes precedence over an application one.
    /// </summary>
    public void ConfigureServices(IServiceCollection services, AllevikApplicationBuildContext context)
    {
        var logger = context.BootstrapLogger;
        // Allevik Context Service Register
        services.AddSingleton<IAllevikContext>(this);
        // Find Services
        var typeFinder = Singleton<ITypeFinder>.Instance;
        
        logger.LogDebug("Auto Discovered(Interface Based) Service Register");
        services.AutoDiscoverDependencyService(typeFinder.GetAssemblies(true));

        var customServiceRegisters =
            typeFinder.FindClassesOfType<IAllevikServiceRegister>(true).Select(configType =>
                (IAllevikServiceRegister) Activator.CreateInstance(configType)).ToList();
        // This is a character prefix test against Allevik.Framework. A register in
        // Allevik.Framework.Web counts as framework, and so would one in Allevik.FrameworkExtras,
        // because StartsWith does not check namespace segments.
        var qframeworkServiceRegisters = customServiceRegisters.Where(x =>
            x.GetType().Namespace.StartsWith(typeof(AllevikContext).Namespace)).ToList();
        
        // Except uses the default equality comparer over the same instances created above, which
        // leaves the registers outside the framework namespace.
        var standardServiceRegisters = customServiceRegisters.Except(qframeworkServiceRegisters).ToList();
        
        // Standard Service Register
        foreach (var standardServiceRegister in standardServiceRegisters)
        {
            logger.LogDebug("ConfigureServices: " + standardServiceRegister.GetType().FullName);
            standardServiceRegister.ConfigureServices(services, context.Configuration, context.HostEnvironment);
        }
        // Framework Service Register
        foreach (var customServiceRegister in qframeworkServiceRegisters)
        {
            logger.LogDebug("ConfigureServices: " + customServiceRegister.GetType().FullName);
            customServiceRegister.ConfigureServices(services, context.Configuration, context.HostEnvironment);
        }
        
        RegisterAllevikFrameworkServices(services, context);
    }

    /// <summary>
    /// Runs every IAllevikCoreServiceRegister after all other registers, sorted ascending by Order.
    /// OrderBy is stable, so registers with equal Order keep the finder's discovery order.
    /// </summary>
    private void RegisterAllevikFrameworkServices(IServiceCollection services, AllevikApplicationBuildContext context)
    {
        var logger = context.BootstrapLogger;
        var typeFinder = Singleton<ITypeFinder>.Instance;
        var customServiceRegisters =
            typeFinder.FindClassesOfType<IAllevikCoreServiceRegister>(true).Select(configType =>
                (IAllevikCoreServiceRegister) Activator.CreateInstance(configType)).OrderBy(x => x.Order).ToList();
        foreach (var allevikCoreServiceRegister in customServiceRegisters)
        {
            logger.LogDebug("ConfigureServices: " + allevikCoreServiceRegister.GetType().FullName);
            allevikCoreServiceRegister.ConfigureServices(services, context.Configuration, context.HostEnvironment);
        }
        
    }

    #endregion

    /// <summary>
    /// Autofac stage. Each IAllevikAdvancedServcieRegister adds to the ContainerBuilder in
    /// discovery order, with no framework/application split and no sorting.
    /// </summary>
    public void AdvancedServiceRegister(ContainerBuilder containerBuilder, AllevikApplicationBuildContext context)
    {
        var typeFinder = Singleton<ITypeFinder>.Instance;
        var injectionServcieRegisters =
            typeFinder.FindClassesOfType<IAllevikAdvancedServcieRegister>(true).Select(configType =>
                (IAllevikAdvancedServcieRegister) Activator.CreateInstance(configType)).ToList();
        var logger = context.BootstrapLogger;
        foreach(var injectionServcieRegister in injectionServcieRegisters)
        {
            logger.LogDebug("AdvancedServiceRegister: " +injectionServcieRegister.GetType().FullName);
            injectionServcieRegister.ConfigureContainer(containerBuilder, context.Configuration, context.HostEnvironment);
        }
    }

    #endregion

    #region Configure

    /// <summary>
    /// Assigns without the already-set check used by SetRootServiceProvider, so a later call
    /// replaces the root provider. It reads its logger from the AllevikApplicationBuildContext
    /// singleton, which must be populated before this runs.
    /// </summary>
    public void InitRootServiceProvider(IServiceProvider serviceProvider)
    {
        var logger = Singleton<AllevikApplicationBuildContext>.Instance.BootstrapLogger;
        _serviceProvider = serviceProvider;
        logger.LogInformation("Root ServiceProvider Initlized");
    }
    
    /// <summary>
    /// Gives the caller the application's root services. A null action is skipped.
    /// </summary>
    public void ConfigureStartupInitService(IApplicationBuilder application,
        Action<IServiceProvider> serviceInitAction)
    {
        var logger = Singleton<AllevikApplicationBuildContext>.Instance.BootstrapLogger;
        logger.LogInformation("Call Startup Init Service");
        serviceInitAction?.Invoke(application.ApplicationServices);
    }

    /// <summary>
    /// The work-context middleware is added first, so every later middleware runs with a
    /// per-request work context. Pipeline registers then fill an AllevikRequestPiplineCollection,
    /// framework ones first so that application registers run afterwards and see their entries. The
    /// collected actions are then applied stage by stage, with a built-in step inserted after each
    /// stage's actions. Unlike the service registers, these are found through the ITypeFinder
    /// resolved from ApplicationServices.
    /// </summary>
    public void ConfigureRequestPipeline<TApplicationBuildOptions>(IApplicationBuilder application,
        TApplicationBuildOptions allevikApplicationBuildOptions)
        where TApplicationBuildOptions : AllevikApplicationBuildOptions, new()
    {
        //UseWorkContext
        application.UseMiddleware<HttpWorkContextInitMiddleware>();
        // Get the IAllevikRequestPiplineRegister implementations
        
        IEnumerable<IAllevikRequestPiplineRegister> allevikApplicationBuildRegisters = application.ApplicationServices.GetRequiredService<ITypeFinder>()
            .FindClassesOfType<IAllevikRequestPiplineRegister>(true).Select(configType =>
                (IAllevikRequestPiplineRegister) Activator.CreateInstance(configType)).ToList();
        var configuration = application.ApplicationServices.GetRequiredService<IConfiguration>();
        var hostEnvironment = application.ApplicationServices.GetRequiredService<IHostEnvironment>();

        AllevikRequestPiplineCollection allevikRequestPiplineCollection =
            new AllevikRequestPiplineCollection();
        var allevikApplicationBuildFrameworkRegisters = allevikApplicationBuildRegisters.Where(x =>
            x.GetType().Namespace.StartsWith(typeof(AllevikContext).Namespace)).ToList();
        // Framework Configure List
        foreach (var allevikRequestPipline in allevikApplicationBuildFrameworkRegisters)
        {
            // Each register returns the collection to use next, so a register may hand back a new
            // instance instead of changing the one it received.
            allevikRequestPiplineCollection =
                allevikRequestPipline.Configure(allevikRequestPiplineCollection, configuration, hostEnvironment);
        }

        var allevikApplicationBuildUserRegisters =
            allevikApplicationBuildRegisters.Except(allevikApplicationBuildFrameworkRegisters);
        // Custom Configure List
        foreach (var allevikRequestPipline in allevikApplicationBuildUserRegisters.ToList())
        {
            allevikRequestPiplineCollection =
                allevikRequestPipline.Configure(allevikRequestPiplineCollection, configuration, hostEnvironment);
        }
        // Holds one entry per enum member, keyed by its numeric value. Two members sharing a value
        // would make Add throw.
        var stages = new Dictionary<int, RequestPiplineStage>();
        foreach (var stage in Enum.GetValues(typeof(RequestPiplineStage)))
        {
            stages.Add((int)stage, (RequestPiplineStage)stage);
        }

        foreach(var piplineStage in stages)
        {
            // Selects the entries for this stage, sorted by StageOrder. Entries with equal
            // StageOrder keep the collection's enumeration order.
            var actions = allevikRequestPiplineCollection.Values.Where(x => x.Stage == piplineStage.Value).OrderBy(x => x.StageOrder);
            foreach (var action in actions)
            {
                AllevikBootstraper.Logger.LogInformation($"Request Pipline Configure for {action.Name} - {action.Stage}");
                // A null Action leaves the entry logged but adds nothing to the pipeline.
                action.Action?.Invoke(application);
            }

            // The built-in step follows the stage's custom actions. For example, a BeforeRouting
            // action is added before UseRouting, so it runs before an endpoint has been matched.
            switch (piplineStage.Value)
            {
                case RequestPiplineStage.BeforeRouting:
                {
                    AllevikBootstraper.Logger.LogInformation($"Request Pipline Configure for UseRouting");
                    application.UseRouting();
                    break;
                }
                case RequestPiplineStage.BeforeEndpointConfig:
                {
                    AllevikBootstraper.Logger.LogInformation($"Request Pipline Configure for UseEndpoints");
                    application.UseEndpoints(endpoints =>
                    {
                        // A custom EndpointRouteBuilder fully replaces the default controller
                        // route. The diagnostic route below is mapped in both cases.
                        if (allevikApplicationBuildOptions.EndpointRouteBuilder == null)
                        {
                            endpoints.MapDefaultControllerRoute();
                        }
                        else
                        {
                            allevikApplicationBuildOptions.EndpointRouteBuilder?.Invoke(endpoints);
                        }
                        
                        // Diagnostic endpoint that returns the current work context's id,
                        // identity, items, tenant, culture and time zone as JSON.
                        endpoints.MapGet("/fwdev/auth_info", async httpContext =>
                        {
                            // Without a default scheme there is nothing to try, and the anonymous user is shown.
                            if(!httpContext.User.Identity.IsAuthenticated
                               && await httpContext.RequestServices.GetRequiredService<IAuthenticationSchemeProvider>().GetDefaultAuthenticateSchemeAsync() != null)
                            {
                                // With no scheme given, AuthenticateAsync uses the default
                                // authenticate scheme. On failure the user stays anonymous.
                                var result = await httpContext.AuthenticateAsync();
                                if (result.Succeeded) httpContext.User = result.Principal;
                            }

                            // Resolved from the request's scoped services, not from the root
                            // provider.
                            var workContext = httpContext.RequestServices.GetRequiredService<IWorkContext>();

                            httpContext.Response.StatusCode = 200;
                            httpContext.Response.ContentType = "application/json";
                            await httpContext.Response.WriteAsync(
                                Newtonsoft.Json.JsonConvert.SerializeObject(new
                                    {
                                        WorkContextId = workContext.ContextId,
                                        Identity = workContext.Identity,
                                        Items = workContext.Items,
                                        Tenant = workContext.Tenant,
                                        WorkContextCultureInfo = workContext.WorkContextCultureInfo,
                                        WorkContextTimeZoneInfo = workContext.WorkContextTimeZoneInfo
                                    }),
                                Encoding.UTF8);
                        }).WithDisplayName("AuthInfo");
                    });
                    break;
                }
                case RequestPiplineStage.AfterEndpointConfig:
                {
                    #region Memory Monitor

                    // The Path of these default options decides which requests branch into
                    // MemoryMonitorMiddleware. Map sends matching requests down that branch
                    // instead of the rest of the main pipeline.
                    var options = new MemoryMonitorOptions();
                    application.Map(options.Path, (builder) => { builder.UseMiddleware<MemoryMonitorMiddleware>(options); });

                    #endregion
                    break;
                }
                case RequestPiplineStage.BeginOfPipline:
                {
                     // This stage has no built-in step, so only its custom actions run.
                     break;
                }
            }
        }
    }
    #endregion
}
