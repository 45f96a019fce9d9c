/*
 * Integration tests that drive the hosted web app through the shared fixture's HttpClient, plus
 * two helpers called directly: TotpHelper and CrossSiteScriptingValidation. The web tests cover
 * diagnostic routes, access-code guards, request statistics, response headers and query screening.
 * Protected routes get the access_code query value from Token, and each read of Token generates a
 * new one. All tests run against one host, so changes such as the log level or a statistics switch
 * are made on that shared host. Tests that read /req_stat depend on traffic the host has already
 * served, so they check lower bounds and not exact counts.
 */
using System.Net;
using Allevik.Framework.GoogleAuthenticators;
using Allevik.Framework.Security.InputValidations;
using Allevik.Framework.WebApp.RequestPiplines;
using Newtonsoft.Json.Linq;
using OtpNet;
using Xunit;

namespace Allevik.Framework.Tests;

/// <summary>
/// Joining the "host" collection makes xUnit inject the same HostFixture used by RedisTests and run
/// these classes one after another, not in parallel.
/// </summary>
[Collection("host")]
public class MiddlewareTests
{
    private readonly HostFixture _fixture;

    public MiddlewareTests(HostFixture fixture) => _fixture = fixture;

    /// <summary>
    /// Every request in these tests goes through the fixture's client, so they all reach the one
    /// host it serves.
    /// </summary>
    private HttpClient Client => _fixture.Client;

    /// <summary>
    /// Each read builds a new FwdevAuth and generates a new token, so no token is cached for the
    /// class.
    /// </summary>
    private static string Token => new FwdevAuth().GenerateAccessToken();

    [Fact]
    public async Task Diagnostic_routes_answer()
    {
        Assert.Equal("OK", await Client.GetStringAsync("/health"));
        Assert.Equal("hello", await Client.GetStringAsync("/echo?c=hello"));
        // %3Cb%3E decodes to <b>, and /echo is expected to answer 404 for it, while plain text
        // such as hello comes back unchanged.
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync("/echo?c=%3Cb%3E")).StatusCode);
        Assert.NotNull(JObject.Parse(await Client.GetStringAsync("/fw_diag/sysinfo"))["LocalTimeZone"]);
        Assert.NotNull(JObject.Parse(await Client.GetStringAsync("/fw_diag/thread_info"))["ThreadCount"]);
        // With s=1 the JSON reports SleepTime 1, which shows the s query value reaches the handler
        // once the access code passes.
        var timeout = JObject.Parse(await Client.GetStringAsync("/fw_diag/async_timeout_test?s=1&access_code=" + Token));
        Assert.Equal(1, (int)timeout["SleepTime"]);
    }

    [Fact]
    public async Task Access_code_and_token_protected_routes_refuse_without_credentials()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client.GetAsync("/fw_diag/access_code")).StatusCode);
        // An arbitrary auth_code must also give 401, so the route checks the code's value and not
        // only its presence.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client.GetAsync("/fw_diag/access_code?auth_code=123456")).StatusCode);

        // Without credentials this route answers with a success status and a JSON Desc naming the
        // missing access_code, because GetStringAsync would throw on a failing status.
        var refused = JObject.Parse(await Client.GetStringAsync("/fw_diag/log_level?level=Fatal"));
        Assert.Contains("access_code is required", (string)refused["Desc"]);
        // Setting Fatal and then Error checks that each reply quotes the new level, and leaves the
        // host at Error for later tests.
        Assert.Contains("to [Fatal]", await Client.GetStringAsync("/fw_diag/log_level?level=Fatal&access_code=" + Token));
        Assert.Contains("to [Error]", await Client.GetStringAsync("/fw_diag/log_level?level=Error&access_code=" + Token));
    }

    [Fact]
    public void Totp_accepts_the_current_code_only_for_a_valid_secret()
    {
        // The secret is a 20-byte random key in Base32, the form Validate takes, and the code is
        // computed from the same bytes for the current time step.
        var secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        var code = new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();
        var helper = new TotpHelper();
        Assert.True(helper.Validate(code, secret));
        // The wrong code cannot collide with the real one: if the current code happens to be
        // 000000, 111111 is tried instead.
        Assert.False(helper.Validate(code == "000000" ? "111111" : "000000", secret));
        // A secret that is not valid Base32 must yield false rather than an exception.
        Assert.False(helper.Validate(code, "NOT_BASE32!"));
    }

    [Fact]
    public void Dangerous_strings_are_tags_and_character_references()
    {
        // index is the position of the dangerous character, so for a<b the < is at 1.
        Assert.True(CrossSiteScriptingValidation.IsDangerousString("a<b", out var index));
        Assert.Equal(1, index);
        // For x&#60; the match starts at the & at index 1, so a character reference counts as
        // dangerous.
        Assert.True(CrossSiteScriptingValidation.IsDangerousString("x&#60;", out index));
        Assert.Equal(1, index);
        Assert.True(CrossSiteScriptingValidation.IsDangerousString("<!--", out _));
        // By these cases, a < or & on its own is not enough, because what follows it decides: <
        // followed by a space is accepted, and so is a trailing < with nothing after it.
        Assert.False(CrossSiteScriptingValidation.IsDangerousString("1 < 2 & 3", out _));
        Assert.False(CrossSiteScriptingValidation.IsDangerousString("ends with <", out _));
    }

    [Fact]
    public async Task Fwdev_pages_show_the_request()
    {
        // HEHADER_INFO lists the request headers, so the custom header's value must appear in the
        // page.
        var request = new HttpRequestMessage(HttpMethod.Get, "/fwdev/HEHADER_INFO");
        request.Headers.Add("X-Probe", "probe-value");
        Assert.Contains("probe-value", await (await Client.SendAsync(request)).Content.ReadAsStringAsync());

        request = new HttpRequestMessage(HttpMethod.Get, "/fwdev/REQUEST_SESSION_INFO");
        // The session page shows the X-Real-IP value as ClientIp, as the exact table row asserted
        // below shows.
        request.Headers.Add("X-Real-IP", "198.51.100.9");
        var session = await (await Client.SendAsync(request)).Content.ReadAsStringAsync();
        Assert.Contains("<td>ClientIp</td><td>198.51.100.9</td>", session);

        var assemblies = await Client.GetStringAsync("/fwdev/ASSEMBLY_VERSIONS");
        Assert.Contains("<td>Allevik.Framework</td>", assemblies);
        Assert.Contains("<td>Allevik.Framework.Tests</td>", assemblies);
        // Without all=1 the list keeps the app's own assemblies and leaves out runtime ones such
        // as System.Private.CoreLib, and all=1 adds them.
        Assert.DoesNotContain("<td>System.Private.CoreLib</td>", assemblies);
        Assert.Contains("<td>System.Private.CoreLib</td>", await Client.GetStringAsync("/fwdev/ASSEMBLY_VERSIONS?all=1"));
    }

    [Fact]
    public async Task Request_statistics_report_switch_and_catch()
    {
        // Switch changes also need an access code and refuse through a JSON Desc, not an error
        // status.
        var refused = JObject.Parse(await Client.GetStringAsync("/req_stat/switch/WcfApiTrafficRecord/on"));
        Assert.Contains("access_code is required", (string)refused["Desc"]);
        var token = "?access_code=" + Token;
        // TotalCounter only has to be positive, because this host has already served requests.
        Assert.True((long)JObject.Parse(await Client.GetStringAsync("/req_stat" + token))["TotalCounter"] > 0);

        // Turning the switch on and then off checks both fields: After is true once it is on, and
        // Before is still true when it is turned off, so it ends off.
        var on = JObject.Parse(await Client.GetStringAsync("/req_stat/switch/WcfApiTrafficRecord/on" + token));
        Assert.True((bool)on["After"]);
        var off = JObject.Parse(await Client.GetStringAsync("/req_stat/switch/WcfApiTrafficRecord/off" + token));
        Assert.True((bool)off["Before"]);
        Assert.Contains("not a valid switch", await Client.GetStringAsync("/req_stat/switch/NoSuchSwitch" + token));

        // The 3-second request is started without awaiting, so the running-work report can be
        // polled while it is in flight.
        var slow = Client.GetStringAsync("/test/slow");
        var seen = false;
        // The loop polls every 50 ms until a running context whose ContextId ends with :/test/slow
        // is listed. If the slow call finishes first, seen stays false and the test fails.
        while (!seen && !slow.IsCompleted)
        {
            var running = JObject.Parse(await Client.GetStringAsync("/req_stat/work_context" + token));
            seen = running["EventLogs"]["Item1"].Any(x => ((string)x["ContextId"]).EndsWith(":/test/slow"));
            await Task.Delay(50);
        }
        Assert.True(seen);
        Assert.Equal("slow", await slow);

        // The second's report holds every request of that second, not only its last slice.
        var reported = false;
        // The loop retries up to 30 times, 100 ms apart (about 3 s), because the report may appear
        // after the response returns. A MaxDuration of 3000 or more shows that the 3000 ms action
        // was recorded.
        for (var i = 0; i < 30 && !reported; i++, await Task.Delay(100))
        {
            var store = JObject.Parse(await Client.GetStringAsync("/req_stat" + token))["Store"];
            reported = store.Any(x => (long)x["MaxDuration"] >= 3000);
        }
        Assert.True(reported);

        // The action's exception comes back as a JSON body with its message in Desc, and with a
        // success status, since GetStringAsync must not throw here.
        var thrown = JObject.Parse(await Client.GetStringAsync("/test/throw"));
        Assert.Contains("thrown by the action", (string)thrown["Desc"]);
    }

    [Fact]
    public async Task Responses_carry_the_transaction_headers()
    {
        // A controller route, a plain endpoint and an fwdev page must each carry all three headers
        // exactly once, as Single requires.
        foreach (var path in new[] { "/test/work_context", "/health", "/fwdev/HEHADER_INFO" })
        {
            var response = await Client.GetAsync(path);
            Assert.Equal(Environment.MachineName, response.Headers.GetValues("handler-node").Single());
            // Only the ms suffix of the duration is checked, not its number.
            Assert.EndsWith("ms", response.Headers.GetValues("process-duration").Single());
            Assert.Equal("?0", response.Headers.GetValues("Origin-Agent-Cluster").Single());
        }
    }

    [Fact]
    public async Task Query_strings_with_script_are_refused_before_the_controller()
    {
        // Three forms are refused: an encoded script tag, a call like alert(1), and &#60; after
        // URL decoding. Each reply's Desc mentions XSS.
        foreach (var query in new[] { "?q=%3Cscript%3Ex%3C/script%3E", "?q=alert(1)", "?q=%26%2360;b" })
        {
            var text = await Client.GetStringAsync("/test/work_context" + query);
            Assert.Contains("XSS", (string)JObject.Parse(text)["Desc"]);
        }
        // A harmless query reaches the controller, whose result serializes ContextId as contextId.
        Assert.Contains("contextId", await Client.GetStringAsync("/test/work_context?q=plain"));
    }
}
