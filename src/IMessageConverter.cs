using System.Globalization;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Converts messages into the objects that are handed to clients.
    /// </summary>
    public interface IMessageConverter
    {
        T Convert<T>(IMessage message) where T : class;

        T Convert<T>(IMessage message, CultureInfo language) where T : class;
    }
}
