namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// A parameter that fills a placeholder of a message text.
    /// </summary>
    public interface IParameterListItem
    {
        /// <summary>
        /// Gets the parameter value.
        /// </summary>
        object Value { get; }

        /// <summary>
        /// Gets the link information, or null when the parameter is no link.
        /// </summary>
        string LinkInfo { get; }
    }
}
