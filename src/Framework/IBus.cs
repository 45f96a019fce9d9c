/*
 * Publishes Event objects with optional string headers. The long-running flag defaults to false
 * and work-context sharing defaults to true, both on the async and the blocking call.
 */
using Allevik.Framework.Buses.Events;

namespace Allevik.Framework;

public interface IBus
{
    /// <summary>
    /// 异步发送消息
    /// </summary>
    Task SendAsync(Event @event, Dictionary<string, string> optionalHeaders = null, bool isLongTimeMessage = false, bool isShareWorkContext = true);

    /// <summary>
    /// 同步发送消息（会等待所有订阅者处理完毕）
    /// </summary>
    void Send(Event @event, Dictionary<string, string> optionalHeaders = null, bool isLongTimeMessage = false, bool isShareWorkContext = true);
}
