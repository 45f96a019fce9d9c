using Microsoft.AspNetCore.Builder;

namespace Allevik.Framework;

/// <summary>
/// StageOrder defaults to 10 here, but items created through
/// AllevikRequestPiplineCollection.Register default to 1.
/// </summary>
public class AllevikRequestPiplineItem
{
    /// <summary>
    /// 请求管道扩展名称
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// 同阶段的执行顺序
    /// </summary>
    public int StageOrder { get; set; } = 10;

    /// <summary>
    /// 执行阶段
    /// </summary>
    public RequestPiplineStage Stage { get; set; }

    /// <summary>
    /// 管道扩展
    /// </summary>
    public Action<IApplicationBuilder> Action { get; set; }
}
