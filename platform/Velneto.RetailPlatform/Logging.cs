using System;

namespace Velneto.RetailPlatform.Logging
{
    public enum EventSeverity
    {
        Information,
        Warning,
        Error,
    }

    public enum EventCategory
    {
        DeviceStatus,
    }

    /// <summary>The platform's event log: one line on standard error for each event.</summary>
    public class EventLogger
    {
        public void LogEvent(EventSeverity severity, EventCategory category, string format, params object[] args)
        {
            // Many messages carry exception text, which may hold braces, so only a message given
            // arguments is a format string.
            string message = (args == null || args.Length == 0) ? format : string.Format(format, args);
            Console.Error.WriteLine("{0} {1}: {2}", severity, category, message);
        }
    }
}

namespace Velneto.RetailPlatform.LoggingHelper
{
    using Velneto.RetailPlatform.Logging;

    public static class EventLoggerExtensions
    {
        public static void LogErr(this EventLogger logger, string format, params object[] args)
        {
            logger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, format, args);
        }

        public static void LogWarn(this EventLogger logger, string format, params object[] args)
        {
            logger.LogEvent(EventSeverity.Warning, EventCategory.DeviceStatus, format, args);
        }

        public static void LogInfo(this EventLogger logger, string format, params object[] args)
        {
            logger.LogEvent(EventSeverity.Information, EventCategory.DeviceStatus, format, args);
        }
    }
}
