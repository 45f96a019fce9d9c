/*
 * Adds diagnostic HTTP endpoints to the application pipeline, each as a branch that matches the
 * request path with a case-insensitive regular expression and then ends the request. Under
 * /fw_diag it offers token issue, system and thread-pool information, timeout tests, a forced
 * garbage collection and log-level control; version/health and echo paths sit at the root. The
 * timeout, GC and log-level routes first call ValidateAccessToken, which reads access_code from
 * the query or a header and passes it to FwdevAuth, throwing when it is missing or rejected. JSON
 * replies set their content type through a response-starting callback.
 */
using Allevik.Framework.Extensions;
using Allevik.Framework.Security.InputValidations;
using Allevik.Framework.WebApp.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Serilog.Events;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Allevik.Framework.WebApp.RequestPiplines
{
    public static class DiagnositicRequestExtensions
    {
        /// <summary>
        /// The alternatives are anchored, so only the exact paths /version.txt, /health and
        /// /healthcheck match, in any letter case.
        /// </summary>
        private const string versionUrlPattern = "^/version.txt$|^/health$|^/healthcheck$";
        private const string echoUrlPattern = "^/echo$";
        private const string echoContentKey = "c";
        private const string prefix = "/fw_diag";

        private const string accessCodeKey = "access_code";

        public static void MapDiagnositicRequest(this IApplicationBuilder app)
        {
            // A non-empty auth_code that FwdevAuth accepts gets 200 with the token as plain text.
            // An empty code, or one that FwdevAuth rejects, gets 401 with a message.
            app.MapGet($"{prefix}/access_code", async context =>
            {
                var authCode = context.Request.GetQueryValueAs<string>("auth_code");
                int statusCode = 200;
                string content = string.Empty;
                if (authCode.IsNotNullOrEmpty())
                {
                    var auth = new FwdevAuth();
                    string accessToken = auth.GetAccessCode(authCode);
                    if (accessToken.IsNullOrEmpty())
                    {
                        statusCode = 401;
                        content = "无效的Code";
                    }
                    else
                    {
                        statusCode = 200;
                        content = accessToken;
                    }
                }
                else
                {
                    statusCode = 401;
                    content = "请求参数中缺少Code";
                }
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.StatusCode = statusCode;
                // Passing RequestAborted lets the write be cancelled if the client disconnects.
                await context.Response.WriteAsync(content, Encoding.UTF8, context.RequestAborted);
            });

            // Branches are tried in the order they are registered, and a matching branch ends the
            // pipeline, so these paths never reach later middleware.
            app.MapWhen(context => Regex.IsMatch(context.Request.Path, versionUrlPattern, RegexOptions.IgnoreCase), config =>
            {
                config.Run(async context =>
                {
                    // Replies "OK" when GetVersionString returns null; no content type is set
                    // explicitly.
                    var ver = VersionTools.GetVersionString() ?? "OK";
                    await context.Response.WriteAsync(ver);
                });
            });

            app.MapWhen(context => Regex.IsMatch(context.Request.Path, echoUrlPattern, RegexOptions.IgnoreCase), config =>
            {
                config.Run(async context =>
                {
                    context.Request.Query.TryGetValue(echoContentKey, out var value);
                    // When c is missing, the StringValues is empty and FirstOrDefault returns
                    // null, so the reply falls back to "OK". When c is repeated, only its first
                    // value is echoed.
                    var echoContent = value.FirstOrDefault() ?? "OK";
                    // Input that the cross-site scripting check flags gets a bare 404 with no body
                    // instead of being echoed.
                    if (CrossSiteScriptingValidation.IsDangerousString(echoContent, out var matchIndex))
                    {
                        context.Response.StatusCode = 404;
                        return;
                    }

                    context.Response.ContentType = "text/plain; charset=utf-8";
                    // With nosniff set, browsers keep to text/plain instead of guessing another
                    // type for the echoed text.
                    context.Response.Headers["X-Content-Type-Options"] = "nosniff";
                    await context.Response.WriteAsync(echoContent, Encoding.UTF8);
                });
            });

            app.MapGet($"{prefix}/sysinfo", async context =>
            {
                // Time is local server time, and LocalTimeZone gives the standard-time name even
                // while daylight saving is in effect.
                var result = new
                {
                    Time = DateTime.Now,
                    CurrentCulture = Thread.CurrentThread.CurrentCulture.Name,
                    CurrentUICulture = Thread.CurrentThread.CurrentUICulture.Name,
                    LocalTimeZone = TimeZoneInfo.Local.StandardName
                };
                context.SetJsonContentType();
                await context.Response.WriteAsync(JsonConvert.SerializeObject(result), Encoding.UTF8);
            });

            app.MapGet($"{prefix}/sync_timeout_test", async context =>
            {
                // A missing or invalid code throws here, before any waiting starts, and no
                // response body is written for it.
                context.ValidateAccessToken();
                await TimeOutTest(context, false);
            });

            app.MapGet($"{prefix}/async_timeout_test", async context =>
            {
                context.ValidateAccessToken();
                await TimeOutTest(context, true);
            });

            app.MapGet($"{prefix}/thread_info", async context =>
            {
                // The available counts are how many more threads may start before the maximum is
                // reached, so busy workers = MaxWorkerThreads - AvailableWorkerThreads. For
                // example, a maximum of 32767 with 32760 available means 7 are busy.
                ThreadPool.GetAvailableThreads(out var availableWorkerThreads, out var availableIOThreads);
                ThreadPool.GetMaxThreads(out var maxWorkerThreads, out var maxIOThreads);
                ThreadPool.GetMinThreads(out var minWorkerThreads, out var minIOThreads);


                var result = new
                {
                    CompletedWorkItemCount = ThreadPool.CompletedWorkItemCount,
                    ThreadCount = ThreadPool.ThreadCount,
                    PendingWorkItemCount = ThreadPool.PendingWorkItemCount,
                    AvailableWorkerThreads = availableWorkerThreads,
                    AvailableIOThreads = availableIOThreads,
                    MaxWorkerThreads = maxWorkerThreads,
                    MaxIOThreads = maxIOThreads,
                    MinWorkerThreads = minWorkerThreads,
                    MinIOThreads = minIOThreads
                };
                context.SetJsonContentType();
                await context.Response.WriteAsync(JsonConvert.SerializeObject(result), Encoding.UTF8);
            });

            app.MapGet($"{prefix}/gc_collect", async context =>
            {
                context.ValidateAccessToken();

                // 记录回收前的内存状态
                long beforeMemory = GC.GetTotalMemory(false);

                // 记录回收前的各代垃圾回收次数
                int beforeGen0 = GC.CollectionCount(0);
                int beforeGen1 = GC.CollectionCount(1);
                int beforeGen2 = GC.CollectionCount(2);


                // 执行垃圾回收
                GC.Collect();
                // The first collection queues finalizers, and waiting for them and then collecting
                // again reclaims the objects those finalizers released.
                GC.WaitForPendingFinalizers();
                GC.Collect();


                // 记录回收后的内存状态
                long afterMemory = GC.GetTotalMemory(false);

                // 记录回收后的各代垃圾回收次数
                int afterGen0 = GC.CollectionCount(0);
                // Collection counts are cumulative for the process, so the difference from the
                // earlier reading gives the collections that ran in between. A generation 2
                // collection also counts toward generations 1 and 0, so two full collections raise
                // each count by 2 and TotalCollections reports 6.
                int afterGen1 = GC.CollectionCount(1);
                int afterGen2 = GC.CollectionCount(2);


                // 计算回收的内存量
                long freedMemory = beforeMemory - afterMemory;
                // Bytes are converted to MB by dividing by 1048576, for example 3670016 gives 3.5.
                // The percentage is freed / before * 100, rounded to 2 places, and is set to 0
                // when the before reading is 0; for example, 2 MB freed of 8 MB gives 25.
                double freedMemoryMB = Math.Round(freedMemory / (1024.0 * 1024.0), 2);

                // 构建回收前内存状态对象
                var beforeMemoryStatus = CreateMemoryStatus(
                    beforeMemory,
                    beforeGen0, beforeGen1, beforeGen2
                );

                // 构建回收后内存状态对象
                var afterMemoryStatus = CreateMemoryStatus(
                    afterMemory,
                    afterGen0, afterGen1, afterGen2
                );

                // 构建回收统计
                var collectionStats = new
                {
                    GarbageCollected = freedMemory,
                    GarbageCollectedMB = freedMemoryMB,
                    GarbageCollectedSize = FormatBytes(freedMemory),
                    MemoryFreedPercentage = beforeMemory > 0 ? Math.Round((double)freedMemory / beforeMemory * 100, 2) : 0
                };

                // 构建回收次数统计
                var collectionCounts = new
                {
                    Generation0 = afterGen0 - beforeGen0,
                    Generation1 = afterGen1 - beforeGen1,
                    Generation2 = afterGen2 - beforeGen2,
                    TotalCollections = (afterGen0 - beforeGen0) + (afterGen1 - beforeGen1) + (afterGen2 - beforeGen2)
                };

                var result = new
                {
                    Success = true,
                    Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    BeforeCollection = beforeMemoryStatus,
                    AfterCollection = afterMemoryStatus,
                    Collection = collectionStats,
                    Generations = collectionCounts,
                    Summary = $"释放了 {FormatBytes(freedMemory)} 内存 ({freedMemoryMB} MB)，执行了 {collectionCounts.TotalCollections} 次垃圾回收"
                };


                // 设置响应头
                context.SetJsonContentType();
                // Only this endpoint writes indented JSON; the others write compact JSON.
                await context.Response.WriteAsync(JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented), Encoding.UTF8);
            });

            // A level query value that parses as a level name, in any case, changes the shared
            // switch for the whole process at once; for example, ?level=debug moves Warning to
            // Debug. Any other value only reports the current level. The reply has no explicit
            // content type.
            app.MapGet($"{prefix}/log_level", async context =>
            {
                context.ValidateAccessToken();
                StringBuilder sb = new StringBuilder();

                if (Enum.TryParse((string)context.Request.Query["level"], true, out LogEventLevel newLogLevel))
                {
                    var originalLogLevel = LoggingLevelControl.LevelSwitch.MinimumLevel;
                    LoggingLevelControl.LevelSwitch.MinimumLevel = newLogLevel;
                    sb.AppendLine($"Logging Minimum Level Changed from [{originalLogLevel}] to [{newLogLevel}]");
                }
                else
                {
                    sb.AppendLine($"Logging Minimum Level [{LoggingLevelControl.LevelSwitch.MinimumLevel}]");
                }
                await context.Response.WriteAsync(sb.ToString(), Encoding.UTF8);
            });
        }

        /// <summary>
        /// The query string is checked first, and the header only when the query value is empty, so
        /// a query value wins over a header. A missing code throws UnauthorizedAccessException; a
        /// code that is present but invalid throws whatever FwdevAuth.ValidateAccessToken throws.
        /// </summary>
        internal static void ValidateAccessToken(this HttpContext httpContext)
        {
            var accessCode = httpContext.Request.GetQueryValueAs<string>(accessCodeKey);
            if (accessCode.IsNullOrEmpty())
            {
                accessCode = httpContext.Request.GetHeaderValueAs<string>(accessCodeKey);
            }

            if (accessCode.IsNullOrEmpty())
            {
                throw new UnauthorizedAccessException($"{accessCodeKey} is required");
            }

            var auth = new FwdevAuth();
            auth.ValidateAccessToken(accessCode);
        }

        /// <summary>
        /// The s query value sets the wait in whole seconds and defaults to 10 when it is absent or
        /// not an integer. The sync branch blocks the current thread with Thread.Sleep, while the
        /// async branch awaits Task.Delay and releases the thread. BeginTime and EndTime are local
        /// times read around the wait, so s=3 gives times about 3 seconds apart.
        /// </summary>
        private async static Task TimeOutTest(HttpContext context, bool isAsync)
        {
            var beginTime = DateTime.Now;
            if (!int.TryParse((string)context.Request.Query["s"], out var sleepSeconds))
            {
                sleepSeconds = 10;
            }
            var sleepTime = TimeSpan.FromSeconds(sleepSeconds);
            if (isAsync)
            {
                await Task.Delay(sleepTime);
            }
            else
            {
                Thread.Sleep(sleepTime);
            }

            var result = new
            {
                BeginTime = beginTime,
                EndTime = DateTime.Now,
                SleepTime = sleepSeconds
            };
            context.SetJsonContentType();
            await context.Response.WriteAsync(JsonConvert.SerializeObject(result), Encoding.UTF8);
        }

        /// <summary>
        /// The branch checks neither the HTTP method nor anchors, so any request whose path
        /// contains the pattern matches; for example, POST /x/fw_diag/sysinfo/y reaches the sysinfo
        /// handler.
        /// </summary>
        private static void MapGet(this IApplicationBuilder app, string pattern, RequestDelegate requestDelegate)
        {
            app.MapWhen(context => Regex.IsMatch(context.Request.Path, pattern, RegexOptions.IgnoreCase), config =>
            {
                config.Run(async context =>
                {
                    await requestDelegate(context);
                });
            });
        }

        /// <summary>
        /// OnStarting runs just before the headers are sent, so this must be called before the
        /// first body write. The HttpContext is passed as the callback's state and matched back by
        /// type.
        /// </summary>
        private static void SetJsonContentType(this HttpContext context)
        {
            context.Response.OnStarting(async httpContext =>
            {
                if (httpContext is HttpContext context)
                {
                    context.Response.ContentType = "application/json; charset=utf-8";
                }
                await Task.CompletedTask;
            }, context);

        }


        /// <summary>
        /// Packs one memory snapshot into an anonymous object returned as object; Json.NET still
        /// serializes it by its runtime properties. For example, 5242880 bytes gives TotalMemoryMB
        /// 5 and TotalMemorySize "5 MB".
        /// </summary>
        static object CreateMemoryStatus(long totalMemory, int gen0, int gen1, int gen2)
        {
            return new
            {
                TotalMemory = totalMemory,
                TotalMemoryMB = Math.Round(totalMemory / (1024.0 * 1024.0), 2),
                TotalMemorySize = DiagnositicRequestExtensions.FormatBytes(totalMemory),
                Generation0Collections = gen0,
                Generation1Collections = gen1,
                Generation2Collections = gen2
            };
        }

        /// <summary>
        /// Divides by 1024 while the value is at least 1024 and a larger unit remains, then prints
        /// up to two decimals. For example, 1572864 becomes 1536 KB and then "1.5 MB"; values
        /// beyond the TB range stay in TB.
        /// </summary>
        static string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double formattedBytes = bytes;
            int order = 0;

            while (formattedBytes >= 1024 && order < sizes.Length - 1)
            {
                order++;
                formattedBytes /= 1024;
            }

            return $"{formattedBytes:0.##} {sizes[order]}";
        }
    }
}
