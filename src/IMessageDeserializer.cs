using System.Collections.Generic;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Reads messages back from the serialization file or from a given file.
    /// </summary>
    public interface IMessageDeserializer
    {
        IEnumerable<IMessage> DeserializeAllMessages();

        IEnumerable<IMessage> DeserializeAllRootMessages();

        IEnumerable<IMessage> DeserializeMessage(IMessage rootMessage);

        IEnumerable<IMessage> DeserializeAllMessages(string path);

        IEnumerable<IMessage> DeserializeAllRootMessages(string path);

        IEnumerable<IMessage> DeserializeMessage(IMessage rootMessage, string path);
    }
}
