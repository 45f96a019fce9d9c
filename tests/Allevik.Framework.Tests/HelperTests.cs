/*
 * Checks small framework helpers on their own: typed reads of headers, query values and context
 * items, body reading, JSON writing and temporary files. It also covers the static
 * PerfMonitorBuffer, whose state is shared across the process, so the second test puts its
 * capacity back to the default at the end.
 */
using Allevik.Framework.Extensions;
using Allevik.Framework.WebApp;
using Allevik.Framework.WebApp.Diagnostics;
using Allevik.Framework.WebApp.FileEx;
using Allevik.FrameWorkCore;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Allevik.Framework.Tests;

public class HelperTests
{
    [Fact]
    public async Task Small_helpers_work_once_built()
    {
        var context = new DefaultHttpContext();
        context.Request.Headers["X-Count"] = "42";
        context.Request.QueryString = new QueryString("?page=3");
        context.Items["n"] = "7";
        Assert.Equal(42, context.GetHeaderValueAs<int>("X-Count"));
        Assert.Equal(3, context.Request.GetQueryValueAs<int>("page"));
        // A missing header gives the type's default, 0 for int, rather than throwing.
        Assert.Equal(0, context.GetHeaderValueAs<int>("missing"));
        Assert.Equal(7, context.GetContextItemValueAs<int>("n"));

        context.Request.Body = new MemoryStream("hello body"u8.ToArray());
        Assert.Equal("hello body", await context.ReadBody());

        var stream = new MemoryStream();
        await stream.WriteContent(new { A = 1 });
        Assert.Equal("{\"A\":1}", System.Text.Encoding.UTF8.GetString(stream.ToArray()));

        var path = FileHelper.GetRandomFullFilePath(".csv");
        Assert.EndsWith(".csv", path);
        File.WriteAllText(path, "x");
        // Disposing the stream deletes the file it opened.
        using (FileHelper.NewFileStream_DeleteOnClose(path)) { }
        Assert.False(File.Exists(path));

        Assert.Null(VersionTools.GetVersionString());
        Assert.NotNull(JsonNetSerializerSettings.Instance);
    }

    [Fact]
    public void PerfMonitorBuffer_keeps_the_newest_entries_up_to_its_capacity()
    {
        PerfMonitorBuffer.Capacity = 3;
        for (var i = 0; i < 5; i++)
        {
            PerfMonitorBuffer.Add("cpu", "m" + i);
        }
        PerfMonitorBuffer.Add("io", "other");

        // Capacity 3 keeps only m3, m4 and other. The filter "CPU" matches the "cpu" entries
        // regardless of case, giving m4 and m3 newest first. take comes back as 3, not the
        // requested 10.
        var snapshot = JObject.FromObject(PerfMonitorBuffer.GetSnapshot(10, "CPU"));
        Assert.Equal(3, (int)snapshot["take"]);
        Assert.Equal(new[] { "m4", "m3" }, snapshot["items"].Select(x => (string)x["message"]));
        // Zero isn't kept as a capacity; it restores DefaultCapacity.
        PerfMonitorBuffer.Capacity = 0;
        Assert.Equal(PerfMonitorBuffer.DefaultCapacity, PerfMonitorBuffer.Capacity);
    }
}
