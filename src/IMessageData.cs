using System;
using System.Collections.Generic;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// The data of a message as its sender submitted it.
    /// </summary>
    public interface IMessageData
    {
        /// <summary>
        /// Gets or sets the block list state.
        /// </summary>
        bool InBlackList { get; set; }

        /// <summary>
        /// Gets the message code.
        /// </summary>
        MessageInfoCode MessageCode { get; }

        /// <summary>
        /// Gets the module name.
        /// </summary>
        string ModuleName { get; }

        /// <summary>
        /// Gets the parameters that fill the placeholders of the message text.
        /// </summary>
        ICollection<IParameterListItem> Parameter { get; }

        /// <summary>
        /// Gets the process identifier which has produced this message.
        /// </summary>
        int ProcessId { get; }

        /// <summary>
        /// Gets the product name.
        /// </summary>
        string ProductName { get; }

        /// <summary>
        /// Gets the stack identifier of this message.
        /// </summary>
        int StackId { get; }

        /// <summary>
        /// Gets or sets the status of the task.
        /// </summary>
        TaskStatus TaskStatus { get; set; }

        /// <summary>
        /// Gets the thread identifier which has produced this message.
        /// </summary>
        int ThreadId { get; }

        /// <summary>
        /// Gets the timestamp when the event occurs.
        /// </summary>
        DateTime TimeStamp { get; }

        /// <summary>
        /// Gets the tag associated with the message.
        /// </summary>
        IMessageDataTag Tag { get; }
    }
}
