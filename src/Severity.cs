namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Severity of a message.
    /// </summary>
    public enum Severity
    {
        Information,
        Warning,
        Error,
        Severe,
        SystemError,
        Fatal
    }
}
