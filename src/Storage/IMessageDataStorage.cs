using System;

namespace torneTec.Common.MessageHandler.Storage
{
    /// <summary>
    /// What a client submits to create a message.
    /// </summary>
    public interface IMessageDataStorage
    {
        /// <summary>
        /// Gets the id of the new message.
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// Gets the message data.
        /// </summary>
        IMessageDataInternal Data { get; }

        /// <summary>
        /// Gets the message the new one is attached to, or null.
        /// </summary>
        IProxyMessageInfo Parent { get; }

        /// <summary>
        /// Gets a value indicating whether the new message becomes a sibling of <see cref="Parent"/>.
        /// </summary>
        bool AsSibling { get; }

        /// <summary>
        /// Gets a value indicating whether the new message is kept in the service's map.
        /// </summary>
        bool CreateStub { get; }

        /// <summary>
        /// Gets a value indicating whether the new message is virtual.
        /// </summary>
        bool IsVirtual { get; }
    }
}
