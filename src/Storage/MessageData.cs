/*
 * Holds one message's data. Most values are fixed by the constructor, but the stack id, the
 * black-list flag and the task status can change afterwards. Other assemblies build it only
 * through MessageDataFactory, because the constructor is internal. The process id is taken from
 * the constructing process rather than passed in. Since the object is serialized to cross
 * processes, a change made to one copy after sending is not seen in the other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace torneTec.Common.MessageHandler.Storage
{
    /// <summary>
    /// The data of a message. It is made in the process that creates the message, whose id it
    /// keeps, and is passed by value to the service.
    /// </summary>
    [Serializable]
    public sealed class MessageData : IMessageDataInternal
    {
        private readonly MessageInfoCode messageCode;
        private readonly ICollection<IParameterListItem> parameter;
        private readonly string moduleName;
        private readonly string productName;
        /// <summary>
        /// A field initializer runs before the constructor body, so this is the id of the process
        /// that constructs the object. Deserialization restores the stored value instead of running
        /// this again.
        /// </summary>
        private readonly int processId = Process.GetCurrentProcess().Id;
        private readonly int threadId;
        private readonly DateTime timeStamp;
        /// <summary>
        /// Not readonly, because SetStackId replaces the value given to the constructor.
        /// </summary>
        private int stackId;
        private bool inBlackList;
        /// <summary>
        /// Until it is set, this holds the enum's first member, NotApplicable.
        /// </summary>
        private TaskStatus taskStatus;

        internal MessageData(MessageInfoCode messageCode, ICollection<IParameterListItem> parameter, string moduleName, string productName, int threadId, DateTime timeStamp, int stackId)
        {
            this.messageCode = messageCode;
            this.parameter = parameter;
            this.moduleName = moduleName;
            this.productName = productName;
            this.threadId = threadId;
            this.timeStamp = timeStamp;
            this.stackId = stackId;
        }

        #region IMessageData Members

        public bool InBlackList
        {
            get { return this.inBlackList; }
            set { this.inBlackList = value; }
        }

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

        public TaskStatus TaskStatus
        {
            get { return this.taskStatus; }
            set { this.taskStatus = value; }
        }

        public int ThreadId
        {
            get { return this.threadId; }
        }

        public DateTime TimeStamp
        {
            get { return this.timeStamp; }
        }

        /// <summary>
        /// Always null here, because this class stores no tag.
        /// </summary>
        public IMessageDataTag Tag
        {
            get { return null; }
        }

        #endregion

        #region IMessageDataInternal Members

        /// <summary>
        /// Only callers holding the object as IMessageDataInternal can reach this, since the
        /// StackId property itself has no setter.
        /// </summary>
        public void SetStackId(int stackId)
        {
            this.stackId = stackId;
        }

        #endregion
    }
}
