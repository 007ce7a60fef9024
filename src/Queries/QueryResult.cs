namespace torneTec.Common.MessageHandler.Queries
{
    /// <summary>
    /// Result code of a message query.
    /// </summary>
    public enum QueryResult
    {
        Success,
        /// <summary>
        /// The message is in the container; the same value as <see cref="Success"/>.
        /// </summary>
        MessageFound = Success,
        Part_of_Result,
        Error,
        MessageNotFoundInMessageContainer,
        /// <summary>
        /// The message is not in the container yet, but younger than the query timeout.
        /// </summary>
        MessageQueryTimeout
    }
}
