namespace Allevik.Framework.Core.NetCore.DevProxies;

/// <summary>
/// Internal is 0, so the default value handles requests locally.
/// </summary>
public enum ForwardType
{
    /// <summary>
    /// 使用内部处理
    /// </summary>
    Internal,

    /// <summary>
    /// 使用转发
    /// </summary>
    Forward,
}
