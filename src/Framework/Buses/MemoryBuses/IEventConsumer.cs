/*
 * Consumes one message, given as a routing key and a body string.
 */
namespace Allevik.Framework.Buses.MemoryBuses;

/// <summary>
/// 消息本地消费者
/// </summary>
public interface IEventConsumer
{
    Task ConsumerEvent(string routingKey, string bodyMessage);
}
