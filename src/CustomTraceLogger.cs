using System;
using System.IO;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// A tracer that also appends its lines to the file at <see cref="LogPath"/>, once that is set.
    /// Exceptions are written whether tracing is enabled or not.
    /// </summary>
    public sealed class CustomTraceLogger : CustomTracer, ICustomTraceLogger
    {
        private readonly object syncRoot = new object();

        public CustomTraceLogger(bool enabled, string name)
            : base(enabled, name)
        {
        }

        public string LogPath { get; set; }

        public void LogException(Exception exception, string text)
        {
            this.AppendLine(string.Format("{0}: {1}", text, exception));
        }

        protected override void WriteLine(string line)
        {
            base.WriteLine(line);
            this.AppendLine(line);
        }

        private void AppendLine(string line)
        {
            string path = this.LogPath;
            if (path != null)
            {
                lock (this.syncRoot)
                {
                    File.AppendAllText(path, line + Environment.NewLine);
                }
            }
        }
    }
}
