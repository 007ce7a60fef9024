using System;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Event data of a new sub message.
    /// </summary>
    [Serializable]
    public class MessageEventArgs : EventArgs
    {
        private readonly IMessage message;

        public MessageEventArgs(IMessage message)
        {
            this.message = message;
        }

        /// <summary>
        /// Gets the new message.
        /// </summary>
        public IMessage Message
        {
            get { return this.message; }
        }
    }
}
