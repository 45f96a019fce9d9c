namespace Allevik.Framework.Buses.Events;

/// <summary>
/// Base type of the messages sent through IBus.
/// </summary>
public class Event
{
}
