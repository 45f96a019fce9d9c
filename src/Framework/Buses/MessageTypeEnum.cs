namespace Allevik.Framework.Buses;

/// <summary>
/// 消息类型, 1:Command, 2 Event
/// </summary>
public enum MessageTypeEnum
{
    /// <summary>
    /// Values are fixed at 1 and 2; 0 is not a valid message type.
    /// </summary>
    Command = 1,

    Event = 2
}
