/*
 * Sets out the logger contract: the Configure overloads set up output with no argument, a log file
 * path, a path and a level, or a custom function; Info, Error and Debug write messages, and
 * CleanUp ends logging.
 */
using System;

namespace DorlaDex.Common.Utilities
{
    /// <summary>Common logger contract.</summary>
    public interface ILogger
    {
        void Configure();

        void Configure(string logFilePath);

        void Configure(string logFilePath, string logLevel);

        void Configure(Action<object> customLogFunction);

        void Info(object message);

        void Error(object message);

        void Debug(object message);

        void CleanUp();
    }
}
