/*
 * Runs a start-up delegate under a guard. A Serilog bootstrap logger writing to the console and to
 * rolling files is built and exposed through the static Logger. It records unhandled exceptions,
 * and any exception the delegate throws, at critical level. The delegate's outcome becomes an exit
 * code, and the logger factory is disposed however the delegate ends.
 */
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Diagnostics;
using Allevik;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Allevik.Framework.WebApp.Hosting;


/// <summary>
/// 建议安全启动, 即让异常捕获并且阻止退出
/// 程序就这样, 不建议反复启动来测试一些公共东西, Startup相关的都不会经常变, 基本上上线之后就不变了
/// 可以使用Non-SafeStart模式来testing
/// </summary>
public static class AllevikBootstraper
{
    private static string LOG_OUTPUT_TEMPLATE = "[{Timestamp:HH:mm:ss.fff} {HostName} {Level}] [{SourceContext}] {Message:lj}{NewLine}{Exception}";
    private static Serilog.Sinks.SystemConsole.Themes.ConsoleTheme COLOR_THEME = Serilog.Sinks.SystemConsole.Themes.AnsiConsoleTheme.Literate;
    /// <summary>
    /// 已开通异常保护, 可以方便启动
    /// </summary>
    /// <param name="action"></param>
    /// <param name="bootlogPath"></param>
    /// <returns></returns>
    public static int SafeStart(Action<ILogger> action,
        string? bootlogPath = null)
    {
        // The default folder is /app_data/txt_log on Unix and txt_log under the current directory
        // elsewhere.
        bootlogPath ??= Path.Combine(System.Environment.OSVersion.Platform == PlatformID.Unix ? $"{Path.DirectorySeparatorChar}app_data" : Environment.CurrentDirectory, "txt_log");

        if (!Directory.Exists(bootlogPath))
        {
            Directory.CreateDirectory(bootlogPath);
        }

        // The file sink rolls daily and again on reaching 1 GB (1024*1024*1024 bytes), keeps 10
        // files, is unbuffered and is flushed every 5 seconds; Serilog inserts the period before
        // .log, and the factory owns and disposes this logger.
        var loggerFactory = new SerilogLoggerFactory(new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .Enrich.FromLogContext()
                .Enrich.WithProperty("HostName", System.Environment.MachineName)
                .WriteTo.Console(LogEventLevel.Verbose, LOG_OUTPUT_TEMPLATE, null, null, null, COLOR_THEME, false)
                .WriteTo.File(Path.Combine(bootlogPath, "boot_" + Environment.MachineName + "_.log"), LogEventLevel.Verbose, LOG_OUTPUT_TEMPLATE, null, 1024*1024*1024, null, false, false, TimeSpan.FromSeconds(5), RollingInterval.Day, true, 10, null, null, null) 
                 .CreateBootstrapLogger(), true);

        Logger = loggerFactory.CreateLogger("AllevikBootstraper");



        AppDomain.CurrentDomain.FirstChanceException += (sender, e) =>
        {
        };


        // This handler only logs, and IsTerminating records whether the process will exit anyway.
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {

            NB($"UnhandledException:{nameof(e.IsTerminating)}:{e.IsTerminating}");
            NB("UnhandledException:" + e.ExceptionObject.GetType().FullName);
            if (e.ExceptionObject is Exception ex)
            {
                NB($"UnhandledException:{ex.FullMessage()},{ex.FullExType()}{Environment.NewLine}StackTrace:{Environment.NewLine}{ex.FullStacktrace()}");
            }

        };

        // An exception thrown by the delegate ends in the catch below and yields exit code 1,
        // while a normal return yields 0.
        try
        {
            Logger.LogInformation("Starting host...");
            action(Logger);

            return 0;
        }
        catch (Exception ex)
        {
            NB($"Host terminated unexpectedly.{Environment.NewLine}Exception:{ex.FullMessage()},{ex.FullExType()}{Environment.NewLine}StackTrace:{Environment.NewLine}{ex.FullStacktrace()}");
            return 1;
        }
        finally
        {
            loggerFactory.Dispose();
        }
    }

    /// <summary>
    /// Until SafeStart assigns Logger it is NullLogger, so messages sent before then are dropped.
    /// </summary>
    internal static void NB(string message)
    {
        Logger.LogCritical(message);
    }
    public static ILogger Logger { get; private set; } = NullLogger.Instance;

}
