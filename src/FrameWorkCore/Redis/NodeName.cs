/*
 * RedisConfigManager.GetNode uses this as the name of the node it builds.
 */
namespace Allevik.FrameWorkCore.Redis;

public class NodeName
{
    public const string Default = "default";
}
