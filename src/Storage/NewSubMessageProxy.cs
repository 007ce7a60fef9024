/*
 * Wraps a message so another process can work on it through a remoting reference. Each property,
 * event accessor and method forwards straight to the wrapped message and adds no state or checks
 * of its own. Setting DefaultButton or Parent changes the wrapped message itself. A handler added
 * to NewSubMessage is attached to the wrapped message's event, so it runs wherever that event is
 * raised.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace torneTec.Common.MessageHandler.Storage
{
    /// <summary>
    /// Passed by reference to another process: every call goes back to the wrapped message in the
    /// service's process.
    /// </summary>
    public sealed class NewSubMessageProxy : MarshalByRefObject, IMessage
    {
        private readonly IMessage message;

        /// <summary>
        /// A null message is accepted here, and every later member call then throws
        /// NullReferenceException.
        /// </summary>
        public NewSubMessageProxy(IMessage message)
        {
            this.message = message;
        }

        #region IMessage Members

        public IMessageData Data
        {
            get { return this.message.Data; }
        }

        public Guid Id
        {
            get { return this.message.Id; }
        }

        public DialogResultCode DefaultButton
        {
            get { return this.message.DefaultButton; }
            set { this.message.DefaultButton = value; }
        }

        public bool IsVirtual
        {
            get { return this.message.IsVirtual; }
        }

        public IMessage Parent
        {
            get { return this.message.Parent; }
            set { this.message.Parent = value; }
        }

        public IList<IMessage> Children
        {
            get { return this.message.Children; }
        }

        public event EventHandler<MessageEventArgs> NewSubMessage
        {
            add { this.message.NewSubMessage += value; }
            remove { this.message.NewSubMessage -= value; }
        }

        public string GetHelpFile(CultureInfo language)
        {
            return this.message.GetHelpFile(language);
        }

        public string GetMessageText(CultureInfo language)
        {
            return this.message.GetMessageText(language);
        }

        public string GetMessageText(CultureInfo language, bool preserveLinkParameter)
        {
            return this.message.GetMessageText(language, preserveLinkParameter);
        }

        /// <summary>
        /// The argument is passed on exactly as given, so if a proxy is passed here, the proxy
        /// becomes the child rather than the message it wraps.
        /// </summary>
        public void AddChildMessage(IMessage message)
        {
            this.message.AddChildMessage(message);
        }

        public void RemoveChildMessage(IMessage message)
        {
            this.message.RemoveChildMessage(message);
        }

        #endregion
    }
}
