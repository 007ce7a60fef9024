using System;
using System.Collections.Generic;
using torneTec.Common.MessageHandler.Queries;
using torneTec.Common.MessageHandler.Storage;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Container of the messages that clients can reach by id. Callers lock <see cref="SyncRoot"/>.
    /// </summary>
    public interface IMessageContainer
    {
        /// <summary>
        /// Gets the object to lock around every access.
        /// </summary>
        object SyncRoot { get; }

        /// <summary>
        /// Gets the number of messages in the container.
        /// </summary>
        int Count { get; }

        void Add(IMessage message);

        void Add(IEnumerable<IMessage> messages);

        void Clear();

        IMessage GetMessage(Guid id);

        QueryMessage GetMessage(IProxyMessageInfo message);

        ICollection<QueryMessage> GetMessages(IEnumerable<IProxyMessageInfo> messages);

        bool Remove(Guid id);

        void CheckedAddAndAddRef(IMessage message, bool addRefParent);

        void CheckedAddAndAddRef(IEnumerable<IMessage> messages, bool addRefParents);
    }
}
