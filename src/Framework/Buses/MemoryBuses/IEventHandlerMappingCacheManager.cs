namespace Allevik.Framework.Buses.MemoryBuses;

/// <summary>
/// 消息类型 <-> 处理此消息的类的映射关系
/// </summary>
public interface IEventHandlerMappingCacheManager
{
    /// <summary>
    /// 返回处理message的所有command处理者
    /// </summary>
    /// <param name="commandTypeKey">命令名称</param>
    List<Type> GetEventSubscriberTypeList(string commandTypeKey);

    /// <summary>
    /// Resolves the key to the CLR type the message body is deserialized into.
    /// </summary>
    Type GetEventType(string commandTypeKey);
}
