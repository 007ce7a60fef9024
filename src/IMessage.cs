using System;
using System.Collections.Generic;
using System.Globalization;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// A node in the message tree: its data, its texts and its place among parent and children.
    /// </summary>
    public interface IMessage
    {
        /// <summary>
        /// Gets the data the message was submitted with.
        /// </summary>
        IMessageData Data { get; }

        /// <summary>
        /// Gets the unique identifier of the message.
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// Gets or sets the default dialog button.
        /// </summary>
        DialogResultCode DefaultButton { get; set; }

        /// <summary>
        /// Gets a value indicating whether the message is a virtual node.
        /// </summary>
        bool IsVirtual { get; }

        /// <summary>
        /// Gets or sets the parent message; null for a root message.
        /// </summary>
        IMessage Parent { get; set; }

        /// <summary>
        /// Gets the child messages.
        /// </summary>
        IList<IMessage> Children { get; }

        /// <summary>
        /// Raised when a child message is added.
        /// </summary>
        event EventHandler<MessageEventArgs> NewSubMessage;

        /// <summary>
        /// Gets the help file of the message in the given language.
        /// </summary>
        string GetHelpFile(CultureInfo language);

        /// <summary>
        /// Gets the message text in the given language.
        /// </summary>
        string GetMessageText(CultureInfo language);

        /// <summary>
        /// Gets the message text in the given language; with preserveLinkParameter the placeholders
        /// of link parameters stay in the text.
        /// </summary>
        string GetMessageText(CultureInfo language, bool preserveLinkParameter);

        /// <summary>
        /// Attaches a message as child of this message.
        /// </summary>
        void AddChildMessage(IMessage message);

        /// <summary>
        /// Removes a child message; throws <see cref="ArgumentOutOfRangeException"/> when it is no child.
        /// </summary>
        void RemoveChildMessage(IMessage message);
    }
}
