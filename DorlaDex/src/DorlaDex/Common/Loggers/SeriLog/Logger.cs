/*
 * The common logger on Serilog. Configure() writes to a daily file under the common application
 * data folder and to the console; the other overloads choose the file, the level, or hand every
 * line to a function of the caller. Info, Error and Debug write one line each; CleanUp flushes and
 * closes the log.
 */
using System;
using System.IO;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace DorlaDex.Common.Loggers.SeriLog
{
    public class Logger : DorlaDex.Common.Utilities.ILogger
    {
        private const string LogFileName = "log-.txt";

        private Serilog.Core.Logger log;

        public void Configure()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torsarex", "Torsarex Companion", "Logs");
            Configure(Path.Combine(folder, LogFileName));
        }

        public void Configure(string logFilePath)
        {
            Configure(logFilePath, nameof(LogEventLevel.Debug));
        }

        /// <summary>
        /// logLevel is a Serilog level name (Verbose, Debug, Information, Warning, Error, Fatal).
        /// </summary>
        public void Configure(string logFilePath, string logLevel)
        {
            LogEventLevel level = Enum.Parse<LogEventLevel>(logLevel, true);
            Use(new LoggerConfiguration()
                .MinimumLevel.Is(level)
                .WriteTo.Console()
                .WriteTo.File(logFilePath, rollingInterval: RollingInterval.Day)
                .CreateLogger());
        }

        public void Configure(Action<object> customLogFunction)
        {
            Use(new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.Sink(new FunctionSink(customLogFunction))
                .CreateLogger());
        }

        public void Info(object message)
        {
            log?.Information("{Message:l}", message);
        }

        public void Error(object message)
        {
            log?.Error("{Message:l}", message);
        }

        public void Debug(object message)
        {
            log?.Debug("{Message:l}", message);
        }

        public void CleanUp()
        {
            Use(null);
        }

        private void Use(Serilog.Core.Logger newLog)
        {
            Serilog.Core.Logger old = log;
            log = newLog;
            old?.Dispose();
        }

        /// <summary>
        /// Hands each rendered line to the caller's function.
        /// </summary>
        private class FunctionSink : ILogEventSink
        {
            private readonly Action<object> function;

            public FunctionSink(Action<object> function)
            {
                this.function = function;
            }

            public void Emit(LogEvent logEvent)
            {
                function($"{logEvent.Timestamp:O} [{logEvent.Level}] {logEvent.RenderMessage()}");
            }
        }
    }
}
