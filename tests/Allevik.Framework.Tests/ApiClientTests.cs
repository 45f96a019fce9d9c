/*
 * Runs the framework's HTTP clients against the shared test host: the typed IDefaultApiClient and
 * the RestClient. Each one calls /test/echo, and the tests read its reply back as the method, the
 * X-Api header, the body and, for RestClient, the cookie. The failure cases are a 503 from
 * /test/fail and a port where nothing listens.
 */
using System.Net;
using System.Net.Sockets;
using Allevik.Framework.ApiClients;
using Allevik.Framework.RestSharp;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Allevik.Framework.Tests;

[Collection("host")]
public class ApiClientTests
{
    private readonly HostFixture _fixture;

    public ApiClientTests(HostFixture fixture) => _fixture = fixture;

    /// <summary>
    /// Resolves the path against the fixture client's base address, so an absolute path such as
    /// "/test/echo" replaces any path already in that address.
    /// </summary>
    private string Url(string path) => new Uri(_fixture.Client.BaseAddress, path).ToString();

    [Fact]
    public async Task Default_api_client_sends_json_with_headers()
    {
        var client = _fixture.Host.Services.GetRequiredService<IDefaultApiClient>();
        var got = await client.GetAsync<ApiEcho>(Url("/test/echo"), h => h.Add("X-Api", "get"));
        Assert.Equal("GET", got.Method);
        Assert.Equal("get", got.Header);
        // A GET sends no body, and the echo reports that as an empty string, not null.
        Assert.Equal("", got.Body);

        // Each call sends an anonymous object as its body, DELETE included. The echoed body is
        // parsed as JSON to check that Name came through as "n".
        foreach (var (method, send) in new (string, Func<Task<ApiEcho>>)[]
                 {
                     ("POST", () => client.PostAsync<ApiEcho>(Url("/test/echo"), new { Name = "n" }, h => h.Add("X-Api", "h"))),
                     ("PUT", () => client.PutAsync<ApiEcho>(Url("/test/echo"), new { Name = "n" }, h => h.Add("X-Api", "h"))),
                     ("DELETE", () => client.DeleteAsync<ApiEcho>(Url("/test/echo"), new { Name = "n" }, h => h.Add("X-Api", "h")))
                 })
        {
            var echo = await send();
            Assert.Equal(method, echo.Method);
            Assert.Equal("h", echo.Header);
            Assert.Equal("n", (string)JObject.Parse(echo.Body)["Name"]);
        }

        // A non-success status makes the client throw rather than return, and the exception keeps
        // the status, 503 here.
        var failure = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync(Url("/test/fail")));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, failure.StatusCode);
    }

    [Fact]
    public void Rest_client_sends_method_headers_cookies_and_body_or_none()
    {
        var request = new RestRequest(Method.PUT);
        request.AddHeader("X-Api", "rest");
        request.AddCookie("c", "cookie-value");
        request.AddParameter("text/plain", "the body", ParameterType.RequestBody);
        var client = new RestClient(Url("/test/echo"));
        var response = client.Execute(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var echo = JObject.Parse(response.Content);
        Assert.Equal("PUT", (string)echo["method"]);
        Assert.Equal("rest", (string)echo["header"]);
        Assert.Equal("cookie-value", (string)echo["cookie"]);
        Assert.Equal("the body", (string)echo["body"]);

        // The same client again: a new request, without the first one's header.
        var get = client.Execute(new RestRequest(Method.GET));
        Assert.Equal(HttpStatusCode.OK, get.StatusCode);
        Assert.Equal("GET", (string)JObject.Parse(get.Content)["method"]);
        Assert.Null((string)JObject.Parse(get.Content)["header"]);
    }

    [Fact]
    public void Rest_client_reports_an_error_when_nothing_listens()
    {
        // Port 0 lets the OS choose a free port. Once the listener stops, nothing listens on that
        // port, so a connection to it should be refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var request = new RestRequest(Method.POST);
        request.AddParameter("text/plain", "x", ParameterType.RequestBody);
        var response = new RestClient($"http://127.0.0.1:{port}/nothing").Execute(request);
        // A failed connection comes back as a response with no status code and a non-empty
        // ErrorMessage, not as a thrown exception.
        Assert.Null(response.StatusCode);
        Assert.False(string.IsNullOrEmpty(response.ErrorMessage));
    }
}
