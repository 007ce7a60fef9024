/*
 * Lets other assemblies reach the internal MessageData constructor. The result is typed as
 * IMessageDataInternal so callers can later set its stack id, and the process id comes from the
 * calling process.
 */
using System;
using System.Collections.Generic;

namespace torneTec.Common.MessageHandler.Storage
{
    /// <summary>
    /// Creates message data in the calling process.
    /// </summary>
    public static class MessageDataFactory
    {
        public static IMessageDataInternal CreateData(MessageInfoCode messageCode, ICollection<IParameterListItem> parameter, string moduleName, string productName, int threadId, DateTime timeStamp, int stackId)
        {
            return new MessageData(messageCode, parameter, moduleName, productName, threadId, timeStamp, stackId);
        }
    }
}
