namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Writes trace lines.
    /// </summary>
    public interface ICustomTracer
    {
        /// <summary>
        /// Writes a formatted trace line.
        /// </summary>
        void TraceMessage(string format, params object[] args);
    }
}
