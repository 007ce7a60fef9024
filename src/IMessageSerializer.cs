using System.Collections.Generic;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Writes messages to the serialization file or to a given file.
    /// </summary>
    public interface IMessageSerializer
    {
        void SerializeMessage(IMessage message);

        void SerializeMessage(IMessage message, string path);

        void SerializeMessages(IEnumerable<IMessage> messages, string path);
    }
}
