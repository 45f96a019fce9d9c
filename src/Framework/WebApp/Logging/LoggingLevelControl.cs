/*
 * Holds one process-wide level switch, starting at Warning, that the logging setup and the
 * diagnostic endpoints read and change.
 */
using Serilog.Core;
using Serilog.Events;

namespace Allevik.Framework.WebApp.Logging
{
    public static class LoggingLevelControl
    {
        static LoggingLevelControl()
        {
            LevelSwitch = new LoggingLevelSwitch(LogEventLevel.Warning);
        }
        public static LoggingLevelSwitch LevelSwitch { get; }
    }
}
