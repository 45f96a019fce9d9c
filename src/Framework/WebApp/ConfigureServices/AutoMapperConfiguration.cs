using AutoMapper;
using Allevik.Framework.Infrastructure;
using Allevik.Framework.Infrastructure.TypeFinders;

namespace Allevik.Framework.WebApp.ConfigureServices;

/// <summary>
/// One mapper for the process, built on first use from the AutoMapper profiles in the type
/// finder's assemblies.
/// </summary>
public static class AutoMapperConfiguration
{
    private static readonly Lazy<IMapper> LazyMapper = new(() =>
        new MapperConfiguration(cfg => cfg.AddMaps(Singleton<ITypeFinder>.Instance.GetAssemblies(true))).CreateMapper());

    public static IMapper Mapper => LazyMapper.Value;
}
