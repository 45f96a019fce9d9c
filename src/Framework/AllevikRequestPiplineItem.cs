using Microsoft.AspNetCore.Builder;

namespace Allevik.Framework;

/// <summary>
/// 请求回调
/// </summary>
public class AllevikRequestPiplineItem
{
    /// <summary>
    /// 管道节点名称
    /// </summary>
    public string Name { get; set; } = default!;
    /// <summary>
    /// 管道节点阶段
    /// </summary>
    public RequestPiplineStage Stage { get; set; } = default;
    /// <summary>
    /// 管道节点阶段序列 越大则越贴近具体路由实现 越小越贴近客户端
    /// 例如 LogTransactionId 64 , PermissionCheck 48
    /// 如果该Stage下无Order则 LogTransactionId 在 PermissionCheck 更近的位置
    /// 如果该Stage下有Order则 PermissionCheck 在 LogTransactionId 更近的位置
    /// </summary>
    public int StageOrder { get; set; } = 10;
    /// <summary>
    /// 操作
    /// </summary>
    public Action<IApplicationBuilder> Action { get; set; } = default!;
}
