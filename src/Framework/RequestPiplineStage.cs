namespace Allevik.Framework;

/// <summary>
/// Numbering starts at 1, so a default(RequestPiplineStage) of 0 means no stage.
/// </summary>
public enum RequestPiplineStage
{
    /// <summary>
    /// 请求开始(此时还未执行框架自己的任何逻辑)
    /// </summary>
    BeginOfPipline = 1,

    /// <summary>
    /// 路由之前
    /// </summary>
    BeforeRouting,

    /// <summary>
    /// 端点配置之前
    /// </summary>
    BeforeEndpointConfig,

    /// <summary>
    /// Runs after endpoints are configured, the last stage.
    /// </summary>
    AfterEndpointConfig,
}
