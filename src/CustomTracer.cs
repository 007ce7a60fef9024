using System.Diagnostics;
using System.Globalization;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Writes trace lines, each with the tracer's name, to the trace output when it is enabled.
    /// </summary>
    public class CustomTracer : ICustomTracer
    {
        private readonly bool enabled;
        private readonly string name;

        public CustomTracer(bool enabled, string name)
        {
            this.enabled = enabled;
            this.name = name;
        }

        public void TraceMessage(string format, params object[] args)
        {
            if (this.enabled)
            {
                this.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1}", this.name, string.Format(CultureInfo.InvariantCulture, format, args)));
            }
        }

        /// <summary>
        /// Writes one finished line.
        /// </summary>
        protected virtual void WriteLine(string line)
        {
            Trace.WriteLine(line);
        }
    }
}
