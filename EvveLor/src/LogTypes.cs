/*
 * Log severities, output sinks, log sources and the logging contract that callers write through.
 */
using System;
using System.Linq;

namespace EvveLor
{
    public enum LogLevel
    {
        Emergency = 0,
        Alert = 1,
        Critical = 2,
        Error = 3,
        Warning = 4,
        Notice = 5,
        Info = 6,
        Debug = 7
    }

    [Flags]
    public enum LogSink
    {
        File = 1 << 0,
        Database = 1 << 1,
        Console = 1 << 2,
        /// <summary>
        /// All is -1, which sets every bit, so it matches any sink flag.
        /// </summary>
        All = -1,
    }

    public enum LogSource
    {
        Unknown = 0,
        EmsServer = 1,
        AdDaemon = 2,
        Update = 3,
        Deploy = 4,
        Repackager = 5,
        Console = 6,
    }

    public interface ILogger
    {
        LogLevel Level { get; }
        string Vdom { get; }

        /// <summary>
        /// Debug and Info default to file and console, while Warning and Error default to All,
        /// which adds the database.
        /// </summary>
        void Debug(string strLog, LogSink sinks = LogSink.File | LogSink.Console);
        void Info(string strLog, LogSink sinks = LogSink.File | LogSink.Console);
        void Warning(string strLog, LogSink sinks = LogSink.All);
        void Error(string strLog, LogSink sinks = LogSink.All);
    }
}
