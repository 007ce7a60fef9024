namespace torneTec.Common.MessageHandler
{
    using System;
    using System.Threading;
    using System.Diagnostics;
    using torneTec.Common.MessageResourceHandler;
    using torneTec.Common.MessageHandler.Storage;

    /// <summary>
    /// Provides methods to create messages
    /// </summary>
    [Serializable()]
    public sealed class MessageFactory : IMessageFactory
    {
        #region Attributes

        private ITextResourceContainer resourceContainer;

        #endregion Attributes

        #region ctor

        /// <summary>Initializes a new instance of the <see cref="MessageFactory"/> class.</summary>        
        /// <param name="resourceContainer">Resource container</param>
        public MessageFactory(ITextResourceContainer resourceContainer)
        {
            this.resourceContainer = resourceContainer;
        }

        #endregion ctor 

        #region IMessageFactory Members
        /// <summary>
        /// Create a new message defined by a unqiue Guid as private copy message
        /// </summary>
        /// <param name="id">Unique Guid</param>
        /// <param name="messageData">Internal message data representation</param>
        /// <param name="parent">Parent message or null if it should be the root node (virtual node)</param>
        /// <returns>Message</returns>
        public IMessage CreateMessage(Guid id, IMessageDataInternal messageData, IMessage parent)
        {
            lock (this.lockObject)
            {
                // The id is drawn and the counter advanced under one lock, so no two threads get
                // the same value before it wraps.
                messageData.SetStackId(this.currentStackID);
                this.currentStackID++;
                // Rolls 0xffff to 0x1000: after 65535 is handed out, the next id is 4096 and not
                // 65536, so ids 0 to 4095 are never produced here.
                if (this.currentStackID > 0xffff)
                {
                    this.currentStackID = 0x1000;   // 4096 (0x1000) reserve first 4096 ids for in processcomponents like 'trace'
                }
            }
            // Built outside the lock; only the counter needs to be serialized.
            return new Message(this.resourceContainer, parent, messageData, id);
        }

        /// <summary>
        /// Create a new message defined by a unqiue Guid as private copy message
        /// </summary>
        /// <param name="id">Unique Guid</param>
        /// <param name="messageData">Internal message data representation</param>
        /// <param name="parent">Parent message or null if it should be the root node (virtual node)</param>
        /// <param name="stackId">StackId unique within the message server</param>
        /// <returns>Message</returns>
        public IMessage CreateMessage(Guid id, IMessageDataInternal messageData, IMessage parent, int stackId)
        {
            // assign the given stackid to the message
            messageData.SetStackId(stackId);
            // The caller supplies the id, and the counter is neither read nor advanced.
            return new Message(this.resourceContainer, parent, messageData, id);
        }

        /// <summary>
        /// Create virtual root message
        /// </summary>
        /// <returns>
        /// Virtual root message (stackid is generated)
        /// </returns>
        public IMessage CreateVirtualMessage()
        {
            // Uses the process id captured when the factory was created, not the id of the
            // original sender.
            return CreateVirtualMessage(Guid.NewGuid(), DateTime.Now, this.processId, Thread.CurrentThread.ManagedThreadId);
        }

        /// <summary>
        /// Create virtual root message
        /// </summary>
        /// <param name="id">Unique Guid</param>
        /// <param name="timeStamp">Creation time</param>
        /// <param name="processId">Process identifier of the message sender</param>
        /// <param name="threadId">Thread identifier of the message sender</param>
        /// <returns>Create a virtual messaage (empty)
        /// (stackid is generated)</returns>
        public IMessage CreateVirtualMessage(Guid id, DateTime timeStamp, int processId, int threadId)
        {
            // VirtualRootNode always implements IMessageDataInternal, so the check below always
            // passes.
            IMessage result = new VirtualRootNode(id, timeStamp, processId, threadId);

            // generate a unique id (stackid) for this message only if it has underlying data
            IMessageDataInternal m = result as IMessageDataInternal;
            if (m != null)
            {
                // Shares the counter with CreateMessage, so real and virtual messages never
                // collide before the wrap.
                lock (this.lockObject)
                {
                    m.SetStackId(this.currentStackID);
                    this.currentStackID++;
                    if (this.currentStackID > 0xffff)
                    {
                        this.currentStackID = 0x1000;   // 4096 (0x1000) reserve first 4096 ids for in processcomponents like 'trace'
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Create virtual root message
        /// </summary>
        /// <param name="id">Unique Guid</param>
        /// <param name="timeStamp">Creation time</param>
        /// <param name="processId">Process identifier of the message sender</param>
        /// <param name="threadId">Thread identifier of the message sender</param>
        /// <param name="stackId">Stack identifier of the message sender</param>
        /// <returns>Virtual root message</returns>
        public IMessage CreateVirtualMessage(Guid id, DateTime timeStamp, int processId, int threadId, int stackId)
        {
            IMessage result = new VirtualRootNode(id, timeStamp, processId, threadId);

            // generate a unique id (stackid) for this message only if it has underlying data
            IMessageDataInternal m = result as IMessageDataInternal;
            if (m != null)
            {
                // Uses the stack id the sender supplied, so ids from another process keep their
                // values.
                m.SetStackId(stackId);
            }
            return result;
        }

        /// <summary>
        /// Create a new message from internal storage wrapper
        /// </summary>   
        /// <param name="data">Internal message data container</param>
        /// <param name="parent">Parent message or null if it should be the root node (virtual node)</param>
        /// <returns>Message</returns>
        public IMessage CreateMessage(IMessageDataStorage data, IMessage parent)
        {
            // data must not be null; a null Data throws on SetStackId.
            IMessageDataInternal idata = data.Data;
            lock (this.lockObject)
            {
                idata.SetStackId(this.currentStackID);
                this.currentStackID++;
                if (this.currentStackID > 0xffff)
                {
                    this.currentStackID = 0x1000;   // 4096 (0x1000) reserve first 4096 ids for in processcomponents like 'trace'
                }
            }
            return new Message(this.resourceContainer, parent, idata, data.Id);
        }

        /// <summary>
        /// Builds a virtual root backed by the stored data, which gets a fresh stack id.
        /// </summary>
        public IMessage CreateVirtualMessage(IMessageDataStorage data)
        {            
            IMessageDataInternal idata = data.Data;
            // create a unique id (stackid) for this message only if it has underlying data
            if (idata != null)
            {
                lock (this.lockObject)
                {
                    idata.SetStackId(this.currentStackID);
                    this.currentStackID++;
                    if (this.currentStackID > 0xffff)
                    {
                        this.currentStackID = 0x1000;   // 4096 (0x1000) reserve first 4096 ids for in processcomponents like 'trace'
                    }
                }                    
            }
            // Without data the virtual root gets the values and stack id of a new one.
            return idata != null
                ? new VirtualRootNode(data.Id, idata.TimeStamp, idata.ProcessId, idata.ThreadId, idata)
                : this.CreateVirtualMessage(data.Id, DateTime.Now, this.processId, Thread.CurrentThread.ManagedThreadId);
        }
        #endregion IMessageFactory Members

        #region Members

        /// <summary>
        /// Starts at 4096 so the first 4096 ids stay free for in-process components.
        /// </summary>
        private int currentStackID = 4096; // 4096 (0x1000) reserve first 4096 ids for in processcomponents like 'trace'
        private readonly object lockObject = new object();

        /// <summary>
        /// Read once per factory instance and reused for every virtual message it creates.
        /// </summary>
        private readonly int processId = Process.GetCurrentProcess().Id;

        #endregion
    }
}
