/*
 * Contract for building message tree nodes: real messages from submitted or stored data under a
 * parent, and virtual nodes either bare, from explicit identity fields or from stored data.
 */
using System;
using torneTec.Common.MessageHandler.Storage;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Creates messages and virtual root messages.
    /// </summary>
    public interface IMessageFactory
    {
        IMessage CreateMessage(Guid id, IMessageDataInternal messageData, IMessage parent, int stackId);

        IMessage CreateMessage(IMessageDataStorage data, IMessage parent);

        IMessage CreateVirtualMessage();

        /// <summary>
        /// These parameters correspond to IMessageData's TimeStamp, ProcessId, ThreadId and
        /// StackId.
        /// </summary>
        IMessage CreateVirtualMessage(Guid id, DateTime timeStamp, int processId, int threadId, int stackId);

        IMessage CreateVirtualMessage(IMessageDataStorage data);
    }
}
