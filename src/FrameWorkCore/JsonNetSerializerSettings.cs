/*
 * Holds one shared, settable Json.NET settings object, which starts out as a default
 * JsonSerializerSettings.
 */
using Newtonsoft.Json;

namespace Allevik.FrameWorkCore;

public static class JsonNetSerializerSettings
{
    public static JsonSerializerSettings Instance { get; set; } = new();
}
