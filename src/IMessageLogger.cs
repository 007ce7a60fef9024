using System.Globalization;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Writes messages, plain lines, headers and terminators into one log file.
    /// </summary>
    public interface IMessageLogger
    {
        void LogMessage(IMessage message, CultureInfo language);

        void LogPlainMessage(string messageText);

        void WriteProductHeader(string productname, string productDescription, int processId);

        void WriteProductTerminator(string productname, string productDescription, int processId);
    }
}
