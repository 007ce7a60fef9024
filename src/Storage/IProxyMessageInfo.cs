using System;

namespace torneTec.Common.MessageHandler.Storage
{
    /// <summary>
    /// A client's handle on a message in the service's map.
    /// </summary>
    public interface IProxyMessageInfo
    {
        /// <summary>
        /// Gets the id of the message.
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// Gets the timestamp of the message.
        /// </summary>
        DateTime TimeStamp { get; }
    }
}
