using System;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// A tracer that also writes its lines and exceptions to a log file.
    /// </summary>
    public interface ICustomTraceLogger : ICustomTracer
    {
        /// <summary>
        /// Gets or sets the full path of the log file.
        /// </summary>
        string LogPath { get; set; }

        /// <summary>
        /// Writes an exception with a text to the log file.
        /// </summary>
        void LogException(Exception exception, string text);
    }
}
