using System;

namespace MqUtilsNET
{
    /// <summary>
    /// The event log: one line per entry on standard output with the time, the kind
    /// (Information, Warning, Error) and the message.
    /// </summary>
    public static class MqEventLog
    {
        /// <summary>
        /// How detailed an entry is. An entry is written when its level is not above Verbosity.
        /// Names that mean the same level share a value.
        /// </summary>
        public enum EventLogLevel
        {
            Always = 0,
            Error = 1,
            Warning = 2,
            Minimal = 3,
            LOW = 3,
            Normal = 4,
            Info = 5,
            Information = 5,
            Debug = 6,
            HIGH = 6
        }

        /// <summary>
        /// The most detailed level that is written.
        /// </summary>
        public static EventLogLevel Verbosity { get; set; } = EventLogLevel.Info;

        public static void LogInformation(string message, EventLogLevel level = EventLogLevel.Info, string source = null)
        {
            if (level <= Verbosity)
            {
                Write("Information", source == null ? message : source + ": " + message);
            }
        }

        public static void LogWarning(string message, EventLogLevel level = EventLogLevel.Warning)
        {
            if (level <= Verbosity)
            {
                Write("Warning", message);
            }
        }

        public static void LogError(Exception ex)
        {
            Write("Error", ex.ToString());
        }

        public static void LogError(string message)
        {
            Write("Error", message);
        }

        private static void Write(string kind, string message)
        {
            Console.Out.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + kind + " " + message);
        }
    }
}
