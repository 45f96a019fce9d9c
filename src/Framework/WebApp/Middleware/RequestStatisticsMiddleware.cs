/*
 * Measures every HTTP request that passes through this middleware and serves a diagnostic endpoint
 * under /req_stat. Invoke times each request with a Stopwatch, counts it as running while it
 * executes, and keeps its path in a cache until it finishes. When a request completes, its elapsed
 * milliseconds go into a queue. A background loop drains that queue every 50 ms and turns each
 * second of data into a summary of count, min, max and average. A second loop trims the queues and
 * the path cache every 5 seconds. The status endpoint reads these shared counters and caches, and
 * it flips the runtime feature switches that both the loop and Invoke read.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Allevik.Framework.Extensions;
using Allevik.Framework.WebApp.RequestPiplines;
using Allevik.Framework.WorkContexts;

namespace Allevik.Framework.WebApp.Middleware
{
    /// <summary>
    /// 请求记录/统计
    /// </summary>
    public class RequestStatisticsMiddleware
    {
	    /// <summary>
	    /// Highest number of per-second summaries kept in _store after each trim pass, which is
	    /// about the last ten seconds. The WORK_CONTEXT command also passes this value to the trace
	    /// table.
	    /// </summary>
	    public const int STORE_BUFFER_SIZE = 10;
        /// <summary>
        /// Most completed-request durations allowed to wait in _requestQueue before the cleanup
        /// loop drops the oldest ones.
        /// </summary>
        public const int REQUEST_BUFFER_SIZE = 1000000;
        /// <summary>
        /// Highest number of in-flight path entries kept in _requestPathCache after a trim pass.
        /// </summary>
        public const int REQUEST_PATH_BUFFER_SIZE = 5000;
        /// <summary>
        /// Route prefix that Invoke sends to ProcessStatusPage instead of the next middleware. It
        /// is matched with a case-insensitive StartsWith, so "/REQ_STAT/console" is also handled
        /// here.
        /// </summary>
        public const string STATS_PATH = "/req_stat";
        
    	/// <summary>
    	/// Requests currently inside Invoke: incremented on entry and decremented in its finally
    	/// block, always through Interlocked.
    	/// </summary>
    	private int _runningRequestCounter = 0;
    	/// <summary>
    	/// Requests completed so far in the current one-second window. Only StatisticsTask adds to
    	/// it and resets it, so the status page shows a partial count for the second in progress.
    	/// </summary>
    	private int _lastSecondsCompletedRequestQty = 0;
    	/// <summary>
    	/// Requests seen by this middleware instance since it was created, including calls to the
    	/// status endpoint itself.
    	/// </summary>
    	private long _totalRequestCounter = 0;

        /// <summary>
        /// In-flight requests keyed by HttpContext.TraceIdentifier. Invoke adds the entry and its
        /// finally block removes it, and the WAIT_PATH command lists what remains.
        /// </summary>
        private ConcurrentDictionary<string, RequestPathItem> _requestPathCache = new ();
        /// <summary>
        /// Runtime flags. The constructor seeds every enum member with false, so the indexer reads
        /// elsewhere always find a key.
        /// </summary>
        private ConcurrentDictionary<FeatureSwitchKeys, bool> _featureSwitch = new ();

        /// <summary>
        /// Completed-request durations in milliseconds. It is not readonly because StatisticsTask
        /// swaps in a fresh queue on each tick.
        /// </summary>
        private ConcurrentQueue<long> _requestQueue = new ();
        /// <summary>
        /// Per-second summaries, oldest first. The cleanup loop dequeues from the front to keep the
        /// newest STORE_BUFFER_SIZE items.
        /// </summary>
        private readonly ConcurrentQueue<QueueItem> _store = new ();

        private readonly IHostApplicationLifetime _applicationLifetime;
        private readonly IHostEnvironment _hostEnvironment;

        /// <summary>
        /// Summary of one second of traffic. Concurrent holds the completed-request count for that
        /// second, and InProcessingQty holds the running count when it was taken.
        /// </summary>
        private class QueueItem
        {
            public DateTime Logged { get; set; }
            public int Concurrent { get; set; }
            public int InProcessingQty { get; set; }
            public long MaxDuration { get; set; }   // milliseconds.
            public long MinDuration { get; set; } // milliseconds.

            public long AvgDuration { get; set; } // milliseconds.
        }

        /// <summary>
        /// In-flight record used by WAIT_PATH. It shares the request's own Stopwatch, so
        /// ElapsedMilliseconds keeps growing until the request ends.
        /// </summary>
        private class RequestPathItem
        {
            public string Path { get; set; }
            public Stopwatch Stopwatch { get; set; }
            public string LogId { get; set; }
        }

        public class RequestStatisticsInfo
        {
            public string App { get; set; }
            public string NodeName { get; set; }

            public DateTime Logged { set; get; }
            public int Concurrent { get; set; }
            public long MaxDuration { get; set; }   // milliseconds.
            public long MinDuration { get; set; }   // milliseconds.

            public long AvgDuration { get; set; }   // milliseconds.
        }
        

        private RequestDelegate Next { get; }

        private readonly ILogger<RequestStatisticsMiddleware> _logger;
        public RequestStatisticsMiddleware (
            RequestDelegate next,
            ILogger<RequestStatisticsMiddleware> logger,
            IHostApplicationLifetime applicationLifetime,
            IHostEnvironment hostEnvironment)
        {
            Next = next;
            _logger = logger;
            _applicationLifetime = applicationLifetime;
            _hostEnvironment = hostEnvironment;

            // Seeds each switch as off. Later code reads with the indexer, which would throw for a
            // missing key.
            foreach(var name in Enum.GetValues(typeof(FeatureSwitchKeys)))
            {
	            _featureSwitch.TryAdd((FeatureSwitchKeys)name, false);
            }
            
            // 处理统计队列
            Task.Factory.StartNew(StatisticsTask);
            // Both loops run for the life of this instance and share the queues and counters with
            // Invoke.
            Task.Factory.StartNew(StatisticsBufferClearTask);
        }

        /// <summary>
        /// Resolves IRequestSession from the request's service scope and returns its LogTransId. It
        /// returns null when the service is absent, the id is empty, or resolution throws, so the
        /// status responses never fail because of it.
        /// </summary>
        private string GetTransactionId(HttpContext context)
        {
            string id = null;
            try
            {
                id = context.RequestServices.GetService<IRequestSession>()?.LogTransId;
                if (string.IsNullOrEmpty(id))
                {
                    id = null;
                }
            }
            catch
            {
            }

            return id;
        }

        /// <summary>
        /// 定时任务清理过多的历史统计数据.
        /// </summary>
        /// <returns></returns>
        private async Task StatisticsBufferClearTask()
        {
            while (true)
            {
                // Trims every 5 seconds, so between passes the buffers can grow past their limits.
                await Task.Delay(TimeSpan.FromSeconds(5));
                if (_requestQueue.Count > REQUEST_BUFFER_SIZE)
                {
                    // 保留 REQUEST_BUFFER_SIZE 个记录.
                    var requestCount = _requestQueue.Count - REQUEST_BUFFER_SIZE;
                    for (var i=0; i < requestCount; i++)
                    {
                        _requestQueue.TryDequeue(out _);
                    }
                }
                if (_store.Count > STORE_BUFFER_SIZE)
                {
                    // 保留 STORE_BUFFER_SIZE 个记录.
                    var storeCount = _store.Count - STORE_BUFFER_SIZE;
                    for (var i=0; i < storeCount; i++)
                    {
                        _store.TryDequeue(out _);
                    }
                }

                if (_requestPathCache.Count > REQUEST_PATH_BUFFER_SIZE)
                {
                    // Removes only the excess over REQUEST_PATH_BUFFER_SIZE, choosing victims
                    // through Last() on each pass.
                    var count = _requestPathCache.Count - REQUEST_PATH_BUFFER_SIZE;
                    for (int i = 0; i < count; i++)
                    {
                        _requestPathCache.TryRemove(_requestPathCache.Last().Key, out _);
                    }
                }
            }
        }

        /// <summary>
        /// Aggregates durations into one summary per second. It samples every 50 ms and emits after
        /// 1000 / 50 = 20 ticks, then resets its window state. It stops once the application begins
        /// stopping.
        /// </summary>
        private async Task StatisticsTask()
        {
            int statisticsPeriodInMilliseconds = 50; // 统计周期
            
            int counter = 0;
            var secondDurations = new List<long>();

            while (true)
            {
                // 是否退出
                if (_applicationLifetime.ApplicationStopping.IsCancellationRequested)
                {
                    break;
                }

                await Task.Delay(statisticsPeriodInMilliseconds);
                counter++;
                // Swaps in a new empty queue atomically. Invoke's later EnqueueRequest calls land
                // in the new queue while this loop reads the old one alone.
                var currentQueue = Interlocked.Exchange(ref _requestQueue,  new ());
                _lastSecondsCompletedRequestQty += currentQueue.Count;
                secondDurations.AddRange(currentQueue);
                // Keeps collecting until 20 ticks have passed. Only then is one second's worth of
                // durations summarised.
                if (counter < 1000 / statisticsPeriodInMilliseconds)
                {
                    continue;
                }

                var queueItem = new QueueItem
                {
                    Logged = DateTime.Now,
                    Concurrent = _lastSecondsCompletedRequestQty,
                    InProcessingQty = _runningRequestCounter
                };

                // With no completed requests in the second, Max, Min and Avg stay 0. This also
                // avoids Max() and Min() throwing on an empty list.
                if (secondDurations.Any())
                {
                    queueItem.MaxDuration = secondDurations.Max();
                    queueItem.MinDuration = secondDurations.Min();

                    // Average request duration (milliseconds)
                    queueItem.AvgDuration = (long)Math.Round(secondDurations.Average());
                }

                // Console output is off by default. It is turned on at runtime through
                // /req_stat/console or the SWITCH command.
                if (_featureSwitch[FeatureSwitchKeys.IsOutputStatusInfoToConsole])
                {
                    WriteConsoleMessage($"Total:{_totalRequestCounter} Concurrent:{_lastSecondsCompletedRequestQty} In:{_runningRequestCounter}, MaxDuration:{queueItem.MaxDuration}");
                }
                try
                {
                    _ = new RequestStatisticsInfo()
                    {
                        App = _hostEnvironment.ApplicationName,
                        NodeName = Environment.MachineName,
                        Logged = DateTime.Now,
                        Concurrent = _lastSecondsCompletedRequestQty,
                        MaxDuration = queueItem.MaxDuration,
                        MinDuration = queueItem.MinDuration,
                        AvgDuration = queueItem.AvgDuration
                    };
                }
                catch (Exception ste)
                {
                    _logger.LogError(ste, ste.FullMessage());
                }

                // The summary is queued before the window resets, so the status page's Store shows
                // each finished second.
                _store.Enqueue(queueItem);
                counter = 0;
                secondDurations.Clear();
                _lastSecondsCompletedRequestQty = 0;
            }
        }

        /// <summary>
        /// Prefixes each line with the local time and machine name so that output from several
        /// nodes can be told apart.
        /// </summary>
        private static void WriteConsoleMessage(string message)
        {
            Console.WriteLine($"{DateTime.Now} {Environment.MachineName} {message}");
        }

        /// <summary>
        /// Entry point for every request. It starts the timer first so that the body read below and
        /// the status page are timed too. The finally block runs for normal completion, early
        /// returns and handled exceptions alike, so the counters and cache always unwind.
        /// </summary>
        public async Task Invoke(HttpContext context)
        {
            // Start synchronously request stopwatch
        	string requestPath = context.Request.Path.ToString();
            var stopwatch = Stopwatch.StartNew();

            // Exposes the same Stopwatch to later pipeline stages under the "STOPWATCH" key.
            context.Items.Add(ContextItemsNames.REQUEST_STOPWATCH, stopwatch);

            try
            {
                try
                {
                    Interlocked.Increment(ref _totalRequestCounter);
                    Interlocked.Increment(ref _runningRequestCounter);

                    var recordedPath = requestPath;
                    // Only when WcfApiTrafficRecord is on does the cached path record the logical
                    // call instead of the shared "/WcfApi" URL.
                    if (requestPath.Equals("/WcfApi", StringComparison.OrdinalIgnoreCase) 
                        && _featureSwitch[FeatureSwitchKeys.WcfApiTrafficRecord])
                    {
                        if (!context.Request.Body.CanSeek)
                        {
                            // 启用rewinding, 这样流才会被重用
                            context.Request.EnableBuffering();
                        }
                        // Reads the whole body as JSON. Malformed JSON throws here and ends in the
                        // generic catch, which answers through DisplayError.
                        JToken requestToken = JToken.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());

                        var c = requestToken["c"];
                        var a = requestToken["a"];
                        // Example: a body of {"c":"Order","a":"Get"} is recorded as
                        // "/WcfApi/Order/Get". Missing fields become empty segments.
                        recordedPath = $"/WcfApi/{c}/{a}";
                        // Rewinds the buffered body so the next middleware can read it from the
                        // start.
                        SafeSeekToBegin(context.Request.Body);
                    }
                    
                    // One entry per request: requests multiplexed on one connection share its id.
                    _requestPathCache.TryAdd(context.TraceIdentifier, new RequestPathItem
                    {
                        Path = recordedPath,
                        Stopwatch = stopwatch,
                        LogId = GetTransactionId(context)
                    });

                    // The cache entry is added before this check, so status-page calls also appear
                    // in WAIT_PATH while they run.
                    if (context.Request.Path.HasValue)
                    {
                        if (context.Request.Path.Value.StartsWith(STATS_PATH, StringComparison.OrdinalIgnoreCase))
                        {
                            await ProcessStatusPage(context);
                            return;
                        }
                    }

                    // Any exception from downstream is caught below and answered by DisplayError.
                    // An error status is never written, because each handler passes 200.
                    await Next.Invoke(context);
                }
                catch (BadHttpRequestException be)
                {
                    _logger.LogError(be, $"URL:[{requestPath}]处理时BadHttpRequestException; {be.FullMessage()} StackTrace:{be.FullStacktrace()}");
                    await DisplayError(context, StatusCodes.Status200OK, be);
                    return;

                }
                catch (TaskCanceledException tce)
                {
                    _logger.LogError($"URL:[{requestPath}]出现TaskCanceledException异常, Msg:{tce.FullMessage()}, StackTrace: {tce.FullStacktrace()}");
                    await DisplayError(context, StatusCodes.Status200OK, tce);
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogError($"URL:[{requestPath}]出现非预期的异常,ExType:{ex.FullExType()}, Msg:{ex.FullMessage()}, StackTrace: {ex.FullStacktrace()}");
                    await DisplayError(context, StatusCodes.Status200OK, ex);
                    return;
                }
            }
            finally
            {
                // Cleanup order: drop the in-flight entry, record the duration while the watch is
                // still running, stop it, then release the running count.
                _requestPathCache.TryRemove(context.TraceIdentifier, out _);
                EnqueueRequest(stopwatch);
                stopwatch.Stop();
                Interlocked.Decrement(ref _runningRequestCounter);
            }
        }

        /// <summary>
        /// Seeks only when the stream supports it, so a non-seekable body is left as it is instead
        /// of throwing.
        /// </summary>
        private static void SafeSeekToBegin(Stream ms)
        {
            if (ms.CanSeek)
            {
                ms.Seek(0, SeekOrigin.Begin);
            }
        }

        private async Task ProcessStatusPage(HttpContext context)
        {
            // Like the other diagnostic routes that show internals or change state, these need the access token.
            context.ValidateAccessToken();
            // Splits the rest of the path into segments and drops empty ones. Example:
            // "/req_stat/switch/WcfApiTrafficRecord/on" gives ["switch", "WcfApiTrafficRecord",
            // "on"], while "/req_stat/" gives an empty list.
            var args = context.Request.Path.ToString().Substring(STATS_PATH.Length).Split("/").Where(x=>x.IsNotNullOrEmpty()).ToList();
            // A bare /req_stat returns the counters plus the recent per-second summaries.
            if ( ! args.Any())
            {
                await HandleStatus(context, new
                {
                    Node = Environment.MachineName,
                    Logged = DateTime.Now,
                    RunningCounter = _runningRequestCounter,
                    CompletedCounter = _lastSecondsCompletedRequestQty,
                    TotalCounter = _totalRequestCounter

                    ,LogTransId = GetTransactionId(context)
                    ,Store = _store
                });
                return;
            }

            // Commands are upper-cased, so matching is case-insensitive. An unknown command
            // matches no branch and writes nothing.
            var cmd = args[0].ToUpper();
            // CONSOLE toggles console output and writes only to the console. The HTTP response
            // body stays empty.
            if (cmd is "CONSOLE")
            {
                _featureSwitch[FeatureSwitchKeys.IsOutputStatusInfoToConsole] = !_featureSwitch[FeatureSwitchKeys.IsOutputStatusInfoToConsole];
                WriteConsoleMessage("Console Status Info Output: " + (_featureSwitch[FeatureSwitchKeys.IsOutputStatusInfoToConsole] ? "Enabled" : "Disabled"));
            }
            else if (cmd is "WAIT_PATH")
            {
                // Lists each request still in flight with its recorded path and elapsed time so
                // far, which shows slow or stuck calls.
                await HandleStatus(context, new
                {
                    Node = Environment.MachineName,
                    Logged = DateTime.Now,
                    RunningCounter = _runningRequestCounter,
                    CompletedCounter = _lastSecondsCompletedRequestQty,
                    TotalCounter = _totalRequestCounter
                    ,LogTransId = GetTransactionId(context)
                    ,Store = _requestPathCache.Select(x=> 
                    	new
                        { 
	                        ConnectionId = x.Key
	                        ,x.Value.Path
	                        ,x.Value.Stopwatch.ElapsedMilliseconds
                            ,LogId = x.Value.LogId
                        })
                });
            }
            else if (cmd is "WORK_CONTEXT")
            {
                int? minElapsed = null;
                // The optional minElapsed query filter applies only when it parses as an int.
                // Otherwise every work context is requested.
                if (int.TryParse(context.Request.Query["minElapsed"], out var parsedMinElapsed))
                {
                    minElapsed = parsedMinElapsed;
                }
                var workContexts = minElapsed.HasValue
                    ? WorkContextTraceTable.Instance.GetWorkContexts(x => x.Elapsed > minElapsed, STORE_BUFFER_SIZE) 
                    : WorkContextTraceTable.Instance.GetWorkContexts(null, STORE_BUFFER_SIZE);
                
                await HandleStatus(context, new
                {
                    Node = Environment.MachineName,
                    Logged = DateTime.Now,
                    Count = workContexts.Item1.Count,
                    LogTransId = GetTransactionId(context),
                    EventLogs = workContexts
                });
            }
            else if (cmd is "SWITCH")
            {
                // Without a switch name, the response lists every switch with its current value.
                if (args.Count() < 2)
                {
                    var sb = new StringBuilder();
                    var keyNames = Enum.GetNames(typeof(FeatureSwitchKeys));
                    for (var i = 0; i < keyNames.Length; i++)
                    {
                        var key = keyNames[i];
                        var switchKey = Enum.Parse<FeatureSwitchKeys>(key, true);
                        sb.Append($" [{key}] => {_featureSwitch[switchKey]}");
                    }

                    await HandleStatus(context, new
                    {
                        Message = sb.ToString(),
                        LogTransId = GetTransactionId(context)
                    , SwitchInstanceId = Environment.MachineName
                    });
                    return;
                }
                var switchName = args[1];
                // Names are matched case-insensitively. Enum.TryParse also accepts numeric
                // strings, so "1" selects WcfApiTrafficRecord.
                if ( ! Enum.TryParse<FeatureSwitchKeys>(switchName, true, out var featureKey))
                {
                    await HandleStatus(context, new 
                    {
                        Message = switchName + " is not a valid switch name. Available: " + string.Join(", ", Enum.GetNames(typeof(FeatureSwitchKeys))),
                        LogTransId = GetTransactionId(context)
                        ,SwitchInstanceId = Environment.MachineName
                    });
                    return;
                }
                // The value is read before any change so that the response can report Before and
                // After.
                var current = _featureSwitch[featureKey];
                if (args.Count() >= 3)
                {
                    // The action is upper-cased, so "on", "Yes" and "toggle" all match. Aliases
                    // beyond Y/N/toggle are accepted too.
                    var action = args[2].ToUpper();
                    switch (action)
                    {
                        case "YES":
                        case "ON":
                        case "TRUE":
                        case "1":
                        case "Y":
                            _featureSwitch[featureKey] = true;
                            await HandleStatus(context, new
                            {
                                Message = $"Switch:[{featureKey}] {(current ? "already enabled, no change" : "enabled")}",
                                Before = current,
                                After = true,
                                LogTransId = GetTransactionId(context)
                                ,SwitchInstanceId = Environment.MachineName
                            });
                            break;
                        case "OFF":
                        case "NO":
                        case "FALSE":
                        case "0":
                        case "N":
                            _featureSwitch[featureKey] = false;
                            await HandleStatus(context, new
                            {
                                Message = $"Switch:[{featureKey}] {(!current ? "already disabled, no change" : "disabled")}",
                                Before = current,
                                After = false,
                                LogTransId = GetTransactionId(context)
                                ,SwitchInstanceId = Environment.MachineName
                            });
                            break;
                        case "TOGGLE":
                            var newValue = !current;
                            _featureSwitch[featureKey] = newValue;
                            await HandleStatus(context, new
                            {
                                Message = $"Switch:[{featureKey}] toggled to {(newValue ? "enabled" : "disabled")}",
                                Before = current,
                                After = newValue,
                                LogTransId = GetTransactionId(context)
                                ,SwitchInstanceId = Environment.MachineName
                            });
                            break;
                        default:
                            await HandleStatus(context, new
                            {
                                Message = $"Invalid action '{action}'. Use Y/N/toggle",
                                Current = current,
                                LogTransId = GetTransactionId(context),
                                SwitchInstanceId = Environment.MachineName,
                                Usage = "Usage: /req_stat/switch/{SwitchName}/{Y|N|toggle}"
                            });
                            break;
                    }
                }
                else
                {
                    // With a name but no action, the request is read-only and the usage hint is
                    // returned.
                    await HandleStatus(context, new
                    {
                        Message = $"Current state of [{featureKey}] => {current}",
                        Current = current,
                        LogTransId = GetTransactionId(context),
                        SwitchInstanceId = Environment.MachineName,
                        Usage = "To change: /req_stat/switch/{SwitchName}/{Y|N|toggle}"
                    });
                }
            }
        }

        /// <summary>
        /// Writes the exception message as the body only while the response has not started,
        /// because status and headers can no longer change after that. If writing fails, the
        /// failure is logged and nothing more is tried.
        /// </summary>
        private async Task DisplayError(HttpContext context, int apiStatusCode, Exception exception = null)
        {
            if (!context.Response.HasStarted)
            {
                // 必须是第一次response操作，否则无法处理
                try
                {
                    // Clears anything buffered by earlier stages so that the error body is the
                    // only content.
                    context.Response.Clear();
                    context.Response.StatusCode = apiStatusCode;
                    context.Response.ContentType = "application/json; charset=utf-8";

                    await context.Response.Body.WriteContent(new
                    {
                        Desc = exception.FullMessage()
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogCritical("DisplayError Exception:" + ex.FullMessage());
                }
            }
        }

        /// <summary>
        /// Keys for HttpContext.Items. Invoke stores the request Stopwatch under REQUEST_STOPWATCH.
        /// </summary>
        public class ContextItemsNames
        {
            public const string REQUEST_STOPWATCH = "STOPWATCH";
            public const string IS_API_REQUEST = "IsApiRequest";
            public ContextItemsNames() { }
        }

        /// <summary>
        /// Registers an OnStarting callback so that the 200 status and JSON content type are
        /// applied just before headers go out, then writes the object with WriteContent. The
        /// context is passed as callback state instead of being captured.
        /// </summary>
        private async Task HandleStatus(HttpContext context, object statsContent)
        {
	        context.Response.OnStarting (// 必须在response输出之前设置
		        async state =>
		        {
			        var ctx = (HttpContext)state;

			        ctx.Response.StatusCode = StatusCodes.Status200OK;
			        ctx.Response.ContentType = "application/json; charset=utf-8";
			        await Task.CompletedTask;
		        }, context);
            await context.Response.Body.WriteContent(statsContent);
        }
 
        public static class ContentTypes
        {
	        public const string JSON_CONTENT_TYPE = "application/json";
	        public const string HTML_CONTENT_TYPE = "text/html; charset=utf-8";

	        public const string JSON_WITH_UTF_8_CONTENT = "application/json; charset=utf-8";

	        public const string FORM_WITH_UTF_8_CONTENT = "application/x-www-form-urlencoded";
        }

        /// <summary>
        /// Records one completed request's elapsed milliseconds for the next aggregation tick. A
        /// null stopwatch adds nothing.
        /// </summary>
        public void EnqueueRequest(Stopwatch stopwatch)
        {
            if (stopwatch != null)
            {
                _requestQueue.Enqueue(stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Runtime flags, all off until changed through /req_stat. IsOutputStatusInfoToConsole
        /// drives the per-second console line, and WcfApiTrafficRecord enables body parsing for
        /// "/WcfApi".
        /// </summary>
        enum FeatureSwitchKeys
        {
	        IsOutputStatusInfoToConsole, 
	        WcfApiTrafficRecord
    	}
    }
}
