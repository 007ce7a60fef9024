using System.Globalization;

namespace torneTec.Common.MessageHandler.Storage
{
    /// <summary>
    /// A plain text that a client submits to be logged.
    /// </summary>
    public interface IRawMessageDataStorage : IMessageDataStorage
    {
        /// <summary>
        /// Gets the text to log.
        /// </summary>
        string Text { get; }

        /// <summary>
        /// Gets the language of the text, or null for the default log file.
        /// </summary>
        CultureInfo Language { get; }
    }
}
