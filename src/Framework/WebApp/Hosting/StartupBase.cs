/*
 * Abstract base whose Configure only writes a marker line to the console.
 */
using Microsoft.AspNetCore.Builder;

namespace Allevik.Framework.WebApp.Hosting;

[Obsolete("8.0完成升级之后不再需要Startup类, 如果还有逻辑需要迁移逻辑代码, 如果是空的可以直接删除")]
public abstract class StartupBase
{
    public void Configure()
    {
        Console.WriteLine("Startup.Configure");
    }
}
