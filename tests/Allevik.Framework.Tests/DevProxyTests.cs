/*
 * Drives the shared host's dev proxy through its HTTP client. Paths matching the forward rule
 * reach the echoing remote server, which keeps status, headers, query string and body. Paths under
 * the internal rule, and paths matching no rule, are answered by the local app.
 */
using Xunit;

namespace Allevik.Framework.Tests;

[Collection("host")]
public class DevProxyTests
{
    private readonly HostFixture _fixture;

    public DevProxyTests(HostFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task Matching_requests_go_to_the_remote_host_and_the_rest_stay_local()
    {
        var response = await _fixture.Client.GetAsync("/api/remote/items?id=7");
        Assert.Equal(202, (int)response.StatusCode);
        Assert.Equal("yes", response.Headers.GetValues("X-Remote").Single());
        // The trailing space is the echo of an empty body.
        Assert.Equal("remote GET /api/remote/items?id=7 ", await response.Content.ReadAsStringAsync());

        var posted = await _fixture.Client.PostAsync("/api/remote/items", new StringContent("payload"));
        Assert.Equal("remote POST /api/remote/items payload", await posted.Content.ReadAsStringAsync());

        Assert.Equal("local", await _fixture.Client.GetStringAsync("/api/internal/ping"));
        Assert.Equal("local", await _fixture.Client.GetStringAsync("/api/local/ping"));
    }
}
