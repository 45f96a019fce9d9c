/*
 * Stream helpers that write an object as Newtonsoft JSON, or a plain string, through a
 * StreamWriter.
 */
using Newtonsoft.Json;

namespace Allevik.Framework.Extensions;

public static class ResponseExtensions
{
    public static async Task WriteContent(this Stream stream, object obj)
    {
        // The writer is flushed but never disposed, so the target stream stays open for later
        // writes.
        var streamWriter = new StreamWriter(stream);
        await streamWriter.WriteAsync(JsonConvert.SerializeObject(obj));
        await streamWriter.FlushAsync();
    }
    
    public static async Task WriteStringContent(this Stream stream, string content)
    {
        var streamWriter = new StreamWriter(stream);
        await streamWriter.WriteAsync(content);
        await streamWriter.FlushAsync();
    }
}
