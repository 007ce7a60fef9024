/*
 * Heads a filter tree: it turns raw message and culture pairs into message infos and hands all of
 * them to the shared dispatch of MessageFilterChain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using torneTec.Common.MessageHandler.Storage;
using torneTec.Common.MessageHandler.Filter;

namespace torneTec.Common.MessageHandler
{
    public sealed class RootFilterChain : MessageFilterChain
    {
        /// <summary>
        /// Accepts every message. The Execute overload below does not call it at all.
        /// </summary>
        private class RootFilterRule : IFilterRule 
        {
            public bool ExecuteFilter (CultureInfo language, IMessage message)
            {
                return true; // always
            }
        }

        public RootFilterChain ()
            : base (new RootFilterRule ())
        { }

        public void Execute (IEnumerable<KeyValuePair<IMessage, CultureInfo>> messages)
        {
            if (!CanExecute)
                return;

            List<IMessageInfo> filteredMessages = new List<IMessageInfo>();

            // One exception ends the conversion loop, but messages converted before it are still
            // dispatched.
            try
            {
                IMessage message;
                foreach (KeyValuePair<IMessage, CultureInfo> messageInfo in  messages) 
                {
                    message = messageInfo.Key;
                    // no filtering in-proc
                    filteredMessages.Add(MessageDTOAssembler.CreateMessageInfo(message, messageInfo.Value, MessageFilterChain.InProcess, false));
                }
            }
            catch (Exception e)
            {
                MessageFilterChain.LogMessage (String.Format ("Exception while executing new message filter id {0}: {1}", FilterId, e.Message), Severity.Error);
            }

            ProcessNewMessages (filteredMessages);
        }

    }
}
