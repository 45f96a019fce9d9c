using Newtonsoft.Json;

namespace Allevik.FrameWorkCore;

public static class JsonNetSerializerSettings
{
    /// <summary>
    /// These shared settings are settable so the host can replace them. Until then they hold the
    /// library's default settings.
    /// </summary>
    public static JsonSerializerSettings Instance { get; set; } = new JsonSerializerSettings
    {
    };
}
