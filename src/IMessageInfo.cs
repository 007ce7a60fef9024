using System.Globalization;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// A message with its text in one language, as it is handed to clients.
    /// </summary>
    public interface IMessageInfo
    {
        /// <summary>
        /// Gets the message.
        /// </summary>
        IMessage Message { get; }

        /// <summary>
        /// Gets the language of <see cref="Text"/>.
        /// </summary>
        CultureInfo Language { get; }

        /// <summary>
        /// Gets the message text in <see cref="Language"/>.
        /// </summary>
        string Text { get; }
    }
}
