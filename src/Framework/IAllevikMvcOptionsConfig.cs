using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Allevik.Framework;

/// <summary>
/// 配置Mvc Options的扩展接口, 实现此接口的类, 能让Allevik Framework 自动发现并帮你调用此接口的方法来配置Mvc Options
/// </summary>
public interface IAllevikMvcOptionsConfig
{
    /// <summary>
    /// Used to sort implementations when several configure the same MvcOptions, so later ones can
    /// override earlier ones.
    /// </summary>
    int Order { get; }

    void ConfigureMvcOptions(MvcOptions options, IConfiguration configuration, IHostEnvironment hostEnvironment);
}
