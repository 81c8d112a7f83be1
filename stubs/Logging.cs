// Stand-in for the logging part of the outside helper library (ExitGames.Logging):
// loggers that write to the console, filtered by one minimum level.
namespace ExitGames.Logging
{
    using System;
    using System.Diagnostics;
    using System.Globalization;

    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal,
        Off,
    }

    public interface ILogger
    {
        bool IsDebugEnabled { get; }

        bool IsInfoEnabled { get; }

        bool IsWarnEnabled { get; }

        bool IsErrorEnabled { get; }

        void Debug(object message);

        void Debug(object message, Exception exception);

        void DebugFormat(string format, params object[] args);

        void DebugFormat(IFormatProvider provider, string format, params object[] args);

        void Info(object message);

        void Info(object message, Exception exception);

        void InfoFormat(string format, params object[] args);

        void InfoFormat(IFormatProvider provider, string format, params object[] args);

        void Warn(object message);

        void Warn(object message, Exception exception);

        void WarnFormat(string format, params object[] args);

        void WarnFormat(IFormatProvider provider, string format, params object[] args);

        void Error(object message);

        void Error(object message, Exception exception);

        void ErrorFormat(string format, params object[] args);

        void ErrorFormat(IFormatProvider provider, string format, params object[] args);

        void Fatal(object message);

        void Fatal(object message, Exception exception);

        void FatalFormat(string format, params object[] args);

        void FatalFormat(IFormatProvider provider, string format, params object[] args);
    }

    public static class LogManager
    {
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Messages below this level are dropped by every logger.
        /// </summary>
        public static LogLevel MinimumLevel { get; set; } = LogLevel.Info;

        public static ILogger GetLogger(string name)
        {
            return new ConsoleLogger(name);
        }

        public static ILogger GetCurrentClassLogger()
        {
            var type = new StackFrame(1, false).GetMethod()?.DeclaringType;
            return new ConsoleLogger(type?.FullName ?? "Unknown");
        }

        private sealed class ConsoleLogger : ILogger
        {
            private readonly string name;

            public ConsoleLogger(string name)
            {
                this.name = name;
            }

            public bool IsDebugEnabled => MinimumLevel <= LogLevel.Debug;

            public bool IsInfoEnabled => MinimumLevel <= LogLevel.Info;

            public bool IsWarnEnabled => MinimumLevel <= LogLevel.Warn;

            public bool IsErrorEnabled => MinimumLevel <= LogLevel.Error;

            public void Debug(object message) => this.Write(LogLevel.Debug, message, null);

            public void Debug(object message, Exception exception) => this.Write(LogLevel.Debug, message, exception);

            public void DebugFormat(string format, params object[] args) => this.Write(LogLevel.Debug, null, format, args);

            public void DebugFormat(IFormatProvider provider, string format, params object[] args) => this.Write(LogLevel.Debug, provider, format, args);

            public void Info(object message) => this.Write(LogLevel.Info, message, null);

            public void Info(object message, Exception exception) => this.Write(LogLevel.Info, message, exception);

            public void InfoFormat(string format, params object[] args) => this.Write(LogLevel.Info, null, format, args);

            public void InfoFormat(IFormatProvider provider, string format, params object[] args) => this.Write(LogLevel.Info, provider, format, args);

            public void Warn(object message) => this.Write(LogLevel.Warn, message, null);

            public void Warn(object message, Exception exception) => this.Write(LogLevel.Warn, message, exception);

            public void WarnFormat(string format, params object[] args) => this.Write(LogLevel.Warn, null, format, args);

            public void WarnFormat(IFormatProvider provider, string format, params object[] args) => this.Write(LogLevel.Warn, provider, format, args);

            public void Error(object message) => this.Write(LogLevel.Error, message, null);

            public void Error(object message, Exception exception) => this.Write(LogLevel.Error, message, exception);

            public void ErrorFormat(string format, params object[] args) => this.Write(LogLevel.Error, null, format, args);

            public void ErrorFormat(IFormatProvider provider, string format, params object[] args) => this.Write(LogLevel.Error, provider, format, args);

            public void Fatal(object message) => this.Write(LogLevel.Fatal, message, null);

            public void Fatal(object message, Exception exception) => this.Write(LogLevel.Fatal, message, exception);

            public void FatalFormat(string format, params object[] args) => this.Write(LogLevel.Fatal, null, format, args);

            public void FatalFormat(IFormatProvider provider, string format, params object[] args) => this.Write(LogLevel.Fatal, provider, format, args);

            private void Write(LogLevel level, IFormatProvider provider, string format, object[] args)
            {
                if (level >= MinimumLevel)
                {
                    this.Write(level, string.Format(provider ?? CultureInfo.InvariantCulture, format, args), null);
                }
            }

            private void Write(LogLevel level, object message, Exception exception)
            {
                if (level < MinimumLevel)
                {
                    return;
                }

                lock (SyncRoot)
                {
                    Console.WriteLine("{0:HH:mm:ss.fff} {1,-5} {2} - {3}{4}", DateTime.Now, level.ToString().ToUpperInvariant(), this.name, message, exception == null ? string.Empty : Environment.NewLine + exception);
                }
            }
        }
    }
}
