/*
 * Builds the serializable snapshots handed to clients. An IMessageInfo pairs a message with a
 * language and, outside the process, with its text resolved up front. An IMessageDataInfo copies a
 * message's data fields together with its id. Both snapshot classes are private, so callers only
 * get the interfaces. MessageInfo still holds the IMessage itself, and MessageDataInfo keeps the
 * tag by reference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Builds the snapshots of messages that are handed to clients.
    /// </summary>
    public static class MessageDTOAssembler
    {
        public static IMessageInfo CreateMessageInfo(IMessage message, CultureInfo language)
        {
            // The short form resolves the text right away (inProcess false) and fills every
            // placeholder (preserveLinkParameter false).
            return CreateMessageInfo(message, language, false, false);
        }

        /// <summary>
        /// The text is resolved here, since a message passed to another process has no resource
        /// container; in process it stays null and callers read the message itself.
        /// </summary>
        public static IMessageInfo CreateMessageInfo(IMessage message, CultureInfo language, bool inProcess, bool preserveLinkParameter)
        {
            // GetMessageText runs here, not when Text is read, so the text is fixed when the
            // snapshot is created.
            string text = inProcess ? null : message.GetMessageText(language, preserveLinkParameter);
            return new MessageInfo(message, language, text);
        }

        public static IMessageDataInfo CreateMessageDataInfo(IMessage message)
        {
            // Only the id is taken from the message itself; Parent, Children and DefaultButton are
            // not part of this snapshot.
            return new MessageDataInfo(message.Id, message.Data);
        }

        #region snapshots

        /// <summary>
        /// Immutable: each field is set once in the constructor and only read afterwards.
        /// </summary>
        [Serializable]
        private sealed class MessageInfo : IMessageInfo
        {
            private readonly IMessage message;
            private readonly CultureInfo language;
            private readonly string text;

            public MessageInfo(IMessage message, CultureInfo language, string text)
            {
                this.message = message;
                this.language = language;
                this.text = text;
            }

            public IMessage Message
            {
                get { return this.message; }
            }

            public CultureInfo Language
            {
                get { return this.language; }
            }

            public string Text
            {
                get { return this.text; }
            }
        }

        [Serializable]
        private sealed class MessageDataInfo : IMessageDataInfo
        {
            private readonly Guid id;
            private readonly MessageInfoCode messageCode;
            private readonly ICollection<IParameterListItem> parameter;
            private readonly string moduleName;
            private readonly string productName;
            private readonly int processId;
            private readonly int stackId;
            private readonly int threadId;
            private readonly DateTime timeStamp;
            private readonly IMessageDataTag tag;

            public MessageDataInfo(Guid id, IMessageData data)
            {
                this.id = id;
                this.messageCode = data.MessageCode;
                // The parameter collection is copied into a new list, so later adds or removes on
                // the source do not show here. The items themselves are shared, and a null
                // collection stays null.
                this.parameter = data.Parameter != null ? new List<IParameterListItem>(data.Parameter) : null;
                this.moduleName = data.ModuleName;
                this.productName = data.ProductName;
                this.processId = data.ProcessId;
                this.stackId = data.StackId;
                this.threadId = data.ThreadId;
                this.timeStamp = data.TimeStamp;
                // The tag object is stored by reference, not copied.
                this.tag = data.Tag;
                // InBlackList and TaskStatus are copied into settable properties, unlike the
                // read-only fields above. Setting them changes only this snapshot.
                this.InBlackList = data.InBlackList;
                this.TaskStatus = data.TaskStatus;
            }

            public Guid Id
            {
                get { return this.id; }
            }

            public bool InBlackList { get; set; }

            public MessageInfoCode MessageCode
            {
                get { return this.messageCode; }
            }

            public string ModuleName
            {
                get { return this.moduleName; }
            }

            public ICollection<IParameterListItem> Parameter
            {
                get { return this.parameter; }
            }

            public int ProcessId
            {
                get { return this.processId; }
            }

            public string ProductName
            {
                get { return this.productName; }
            }

            public int StackId
            {
                get { return this.stackId; }
            }

            public TaskStatus TaskStatus { get; set; }

            public int ThreadId
            {
                get { return this.threadId; }
            }

            public DateTime TimeStamp
            {
                get { return this.timeStamp; }
            }

            public IMessageDataTag Tag
            {
                get { return this.tag; }
            }
        }

        #endregion
    }
}
