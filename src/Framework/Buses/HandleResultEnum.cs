namespace Allevik.Framework.Buses;

/// <summary>
/// 消息处理结果
/// </summary>
public enum HandleResultEnum
{
    /// <summary>
    /// Values are fixed; Fail is negative so it cannot be mistaken for an unset value of 0.
    /// </summary>
    Success = 1,

    Fail = -1,

    /// <summary>
    /// 部分成功
    /// </summary>
    PartialSuccess = 2
}
