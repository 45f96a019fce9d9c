namespace Allevik.Framework.Buses;

/// <summary>
/// Contravariant, so a subscriber for a base event type can handle derived events.
/// </summary>
public interface IEventSubscriber<in TEvent>
{
    /// <summary>
    /// 事件处理者实现方法
    /// </summary>
    /// <param name="message">注意: 此消息对象是克隆的一个新的消息对象, 与 <see cref="IBus"/>接口发送的消息对象不一样， 如果需要在EventSubscriber里修改消息对象， 请在EventSubscriber里面重新发布一个消息, 因为修改消息没有任何意义,
    ///  不会影响外部的消息对象</param>
    Task Handle(TEvent message);
}
