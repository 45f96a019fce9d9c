namespace Allevik.Framework.Infrastructure;

/// <summary>
/// One process-wide instance per type.
/// </summary>
public static class Singleton<T>
{
    public static T Instance { get; set; }
}
