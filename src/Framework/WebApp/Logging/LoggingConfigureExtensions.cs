/*
 * Routes host logging into Serilog and builds the Serilog pipeline when the host is built. The
 * global minimum level comes from the shared LoggingLevelControl.LevelSwitch, per-namespace
 * overrides come from FrameworkDefinedLoggerOverrides, and further settings are read from
 * configuration. Events that pass are written to the console, and also to hourly rolling files on
 * Windows or when LOG_FILE is true. The LOG_MINI_LEVEL environment variable, if it names a level,
 * resets the shared switch as the last step, and later changes to that same switch still take
 * effect.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Generic;

namespace Allevik.Framework.WebApp.Logging
{
    public static class LoggingConfigureExtensions
    {
        /// <summary>
        /// Source-context prefixes and their minimum levels, applied as overrides in the UseSerilog
        /// callback. The dictionary is public and mutable, so entries added before that callback
        /// runs are applied too.
        /// </summary>
        public static Dictionary<string, LogEventLevel> FrameworkDefinedLoggerOverrides = new Dictionary<string, LogEventLevel>
        {
            { "Allevik.Framework.Core.NetCore", LogEventLevel.Warning },
            { "Allevik.Framework.Core.StandardLib", LogEventLevel.Warning },
            { "Microsoft.Hosting.Lifetime", LogEventLevel.Information }
        };

        public static Microsoft.Extensions.Hosting.IHostBuilder ConfigureSerilog(this Microsoft.Extensions.Hosting.IHostBuilder hostBuilder, string sysLogPath = null)
        {
            hostBuilder.ConfigureLogging((context, logging) =>
            {
                logging.AddSerilog();
            }).UseSerilog((hostingContext, loggerConfig) =>
            {
                const string LOG_OUTPUT_TEMPLATE = "[{Timestamp:HH:mm:ss.fff} {HostName} {Level}] [{SourceContext}] {Message:lj}{NewLine}{Exception}";
                Serilog.Sinks.SystemConsole.Themes.ConsoleTheme COLOR_THEME = Serilog.Sinks.SystemConsole.Themes.AnsiConsoleTheme.Literate;

                // The logger is bound to a shared switch, so setting its MinimumLevel later (here
                // from LOG_MINI_LEVEL, or through the diagnostic log_level endpoint) changes
                // filtering without rebuilding the logger.
                var baseLogger = loggerConfig.MinimumLevel.ControlledBy(LoggingLevelControl.LevelSwitch);

                foreach (var minimumLevel in FrameworkDefinedLoggerOverrides.Keys)
                {
                    baseLogger.MinimumLevel.Override(minimumLevel, FrameworkDefinedLoggerOverrides[minimumLevel]);
                }

                // An event whose LoggerName property starts with "Request" passes the sub-logger
                // filter, so it reaches the console through that sub-logger as well as through the
                // main console sink.
                var logger = baseLogger
                .ReadFrom.Configuration(hostingContext.Configuration)
                .Enrich.FromLogContext()
                .Enrich.WithProperty("HostName", Environment.MachineName)
                .WriteTo.Logger(lc => lc
                    .Filter.ByIncludingOnly(x => x.Properties.ContainsKey("LoggerName") && x.Properties["LoggerName"].ToString().StartsWith("Request"))
                    .WriteTo.Console(LogEventLevel.Verbose, outputTemplate: LOG_OUTPUT_TEMPLATE, theme: COLOR_THEME)
                )
                .WriteTo.Console(LogEventLevel.Verbose, outputTemplate: LOG_OUTPUT_TEMPLATE, theme: COLOR_THEME);

                // On Windows, file output is added whatever LOG_FILE says. On other platforms
                // LOG_FILE must parse as a boolean true, in any letter case (for example "TRUE");
                // an unset or unparsable value leaves file output off.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT || (bool.TryParse(Environment.GetEnvironmentVariable("LOG_FILE"), out bool hasLogFile) && hasLogFile))
                {
                    // Without sysLogPath, the directory is <current dir>/txt_log/<machine>/syslog
                    // on non-Unix platforms and /app_data/txt_log/<machine>/syslog on Unix. For
                    // example, machine web01 on Linux gives /app_data/txt_log/web01/syslog.
                    var logPath = sysLogPath ?? System.IO.Path.Combine(Environment.OSVersion.Platform == PlatformID.Unix ? $"{System.IO.Path.DirectorySeparatorChar}app_data" : Environment.CurrentDirectory,
                        "txt_log", Environment.MachineName, "syslog");

                    // Files roll every hour and also at 10 * 1024 * 1024 = 10485760 bytes, and up
                    // to 50 are kept. The sink inserts the period stamp between "syslog_" and
                    // ".log", and buffered output is flushed every 2 seconds.
                    baseLogger.WriteTo.File(
                        System.IO.Path.Combine(logPath, "syslog_.log"),
                        LogEventLevel.Verbose,
                        outputTemplate: LOG_OUTPUT_TEMPLATE,
                        fileSizeLimitBytes: 10 * 1024 * 1024,
                        flushToDiskInterval: TimeSpan.FromSeconds(2),
                        rollingInterval: RollingInterval.Hour,
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: 50);
                }

                var logLevelStr = Environment.GetEnvironmentVariable("LOG_MINI_LEVEL");
                // This runs after the rest of the setup, so a valid value replaces the switch's
                // initial Warning. Parsing ignores case, so "debug" gives Debug; an empty or
                // unknown value leaves the switch as it was.
                if (!string.IsNullOrWhiteSpace(logLevelStr) && Enum.TryParse<LogEventLevel>(logLevelStr, true, out LogEventLevel logLevel))
                {
                    LoggingLevelControl.LevelSwitch.MinimumLevel = logLevel;
                }
            });
            // Returns the same builder so calls can be chained; the Serilog callback itself runs
            // only when the host is built.
            return hostBuilder;
        }
    }
}
