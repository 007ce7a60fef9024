using System;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// A copy of a message's data, as it is handed to clients.
    /// </summary>
    public interface IMessageDataInfo : IMessageData
    {
        /// <summary>
        /// Gets the id of the message.
        /// </summary>
        Guid Id { get; }
    }
}
