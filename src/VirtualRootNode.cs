namespace torneTec.Common.MessageHandler
{
    using System;
    using System.Threading;
    using System.Diagnostics;
    using System.Globalization;
    using System.Collections.Generic;
    using torneTec.Common.MessageHandler.Storage;

    /// <summary>
    /// Represents a virtual root node message
    /// </summary>
    /// <seealso cref="IMessage" />
    [Serializable()]
    [DebuggerDisplay("Id={Id}; RefCount={CurrentRefCount}; Parent={Parent}; ChildCount={Children.Count}")]
    public sealed class VirtualRootNode : IMessage, IMessageDataInternal, IMessageData, IMessageRefCount, IMessageInternal, IEquatable<VirtualRootNode>
    {
        #region Attributes

        /// <summary>
        /// Identity for equality and hashing; two nodes are equal exactly when their ids match,
        /// whatever their children or counters.
        /// </summary>
        private Guid id;
        private IMessage parent;
        /// <summary>
        /// Weighted reference count, changed only through Interlocked so concurrent add and release
        /// calls never lose an update.
        /// </summary>
        private int refCount = 0;
        private int processId = 0;
        private int stackId = 0;
        private int threadId = 0;
        private DateTime timeStamp;
        private RemoteEventHandler<MessageEventArgs> newSubMessage;
        /// <summary>
        /// Optional backing data; when null, the node serves as its own IMessageData through the
        /// Data property.
        /// </summary>
        private IMessageDataInternal messageData;
        #endregion Attributes

        #region ctor
        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualRootNode"/> class
        /// </summary>
        public VirtualRootNode()
            : this(Guid.NewGuid(), DateTime.Now, Process.GetCurrentProcess().Id, Thread.CurrentThread.ManagedThreadId, null)
        { }

        /// <summary>Children of this virtual message.</summary>
        private MutableReadOnlyList<IMessage> children = new MutableReadOnlyList<IMessage>();

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualRootNode"/> class
        /// </summary>
        /// <param name="id">The unique ID of this virtual root message node</param>
        /// <param name="timeStamp">The Timestamp of this virtual root message node</param>
        /// <param name="processId">The process identifier of this virtual root message node</param>
        /// <param name="threadId">The thread identifier of this virtual root message node</param>
        /// <param name="data">The <see cref="IMessageData"/> provided for a virtual root node</param>
        public VirtualRootNode(Guid id, DateTime timeStamp, int processId, int threadId, IMessageDataInternal data)
        {
            // This overload keeps the supplied data, so Data returns it instead of the node
            // itself.
            this.id = id;
            this.timeStamp = timeStamp;
            this.processId = processId;
            this.threadId = threadId;
            this.messageData = data;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualRootNode"/> class
        /// </summary>
        /// <param name="id">The unique ID of this virtual root message node</param>
        /// <param name="timeStamp">The Timestamp of this virtual root message node</param>
        /// <param name="processId">The process identifier of this virtual root message node</param>
        /// <param name="threadId">The thread identifier of this virtual root message node</param>
        public VirtualRootNode(Guid id, DateTime timeStamp, int processId, int threadId)
        {
            // No data is kept here, so Data falls back to returning this node.
            this.id = id;
            this.timeStamp = timeStamp;
            this.processId = processId;
            this.threadId = threadId;
        }
        #endregion ctor

        #region IMessage Members

        /// <summary>
        /// Gets the help file assigned to a given language
        /// </summary>
        /// <param name="language">The language</param>
        /// <returns>The help file</returns>
        public string GetHelpFile(CultureInfo language)
        {
            // A virtual root has no help file, so every language yields an empty string.
            return String.Empty;
        }

        /// <summary>
        /// Gets the message text in the desired language
        /// </summary>
        /// <param name="language">The language</param>
        /// <returns>The message text</returns>
        public string GetMessageText(CultureInfo language)
        {
            // The same resource text is returned for every language; the argument is not used for
            // lookup here.
            return Properties.Resources.VirtualMessage;
        }

        public string GetMessageText(CultureInfo language, bool preserveLinkParameter)
        {
            return Properties.Resources.VirtualMessage;
        }

        /// <summary>
        /// Attaches a message to this virtual root node
        /// </summary>
        /// <param name="message">the message to attach</param>
        /// <exception cref="ArgumentNullException"><paramref name="message"/> is null</exception>
        public void AddChildMessage(IMessage message)
        {
            // Rejected before any parent is touched, so a null never reaches the child list.
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
            
            // validate the state of the message (it should not be already a child)
            if (message.Parent as VirtualRootNode == this)
            {
                // ignore add
                return;
            }

            // remove it from any previous parent
            if (message.Parent != null)
            {
                // Detaching first keeps a message under only one parent; without it the message
                // would appear in two child lists.
                try
                {
                    // Throws ArgumentOutOfRangeException when the old parent does not list the
                    // message; that case is swallowed so the add still goes ahead.
                    message.Parent.RemoveChildMessage(message);
                }
                catch (ArgumentOutOfRangeException)
                {
                    // Ignore failed message removal (TP FVS153143): Forced by root view only
                }
            }

            // do insertion
            IMessageInternal mi = message as IMessageInternal;
            // The internal setter is preferred because the public Parent setter can be a no-op, as
            // it is on this class.
            if (mi != null)
            {
                mi.SetParent(this);
            }
            else
            {
                message.Parent = this;
            }            
            // Only the list mutation is locked; the parent link is set before it and the event
            // fires after the lock is released.
            lock (children)
                children.Add(message);            
            // Fires outside the lock, so handlers may call back into this node without deadlocking
            // on the child list.
            FireNewSubMessage(message);
        }

        /// <summary>
        /// Removes a direct child from the virtual root node
        /// </summary>
        /// <param name="message">The message to remove</param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="message"/> is not a direct child</exception>
        public void RemoveChildMessage(IMessage message)
        {
            // Removal and the parent reset run in separate steps; only the list change holds the
            // lock.
            bool removed = false;

            lock (children)
            {
                removed = children.Remove(message);
            }

            if (removed)
            {
                IMessageInternal mi = message as IMessageInternal;
                if (mi != null)
                {
                    // The parent link is cleared only after a successful removal, so a message
                    // owned by another parent keeps its link.
                    mi.SetParent(null);
                }
                else
                {
                    message.Parent = null;
                }
            }
            else
            {
                // Message is used here to build the text, and the null case gets a plain text
                // without an id.
                string msg = (message != null) ? String.Format("Message not found: {0}", message.Id) : "Message not found";
                // AddChildMessage depends on this exception type to tolerate a stale parent link.
                throw new ArgumentOutOfRangeException("message", msg);
            }
        }

        /// <summary>
        /// Gets or sets the parent message
        /// </summary>
        /// <remarks>
        /// For virtual message nodes the parent cannot be set
        /// </remarks>
        public IMessage Parent
        {
            get { return this.parent; }
            // Ignored on purpose; the parent is only changed through SetParent.
            set { }
        }

        /// <summary>
        /// Gets the children read-only list
        /// </summary>
        public IList<IMessage> Children
        {
            // Exposed read-only; callers cannot add or remove, only this class can through the
            // internal methods.
            get { return this.children; }
        }

        /// <summary>
        /// Gets the <see cref="IMessageData"/> associated with this message
        /// </summary>
        public IMessageData Data
        {
            get 
            {
                // Stored data wins over the node's own defaults.
                if (this.messageData != null)
                {
                    return this.messageData;
                }

                return this;
            }
        }

        /// <summary>
        /// Gets the unique identifier of this message
        /// </summary>
        public Guid Id
        {
            get { return this.id; }
        }

        /// <summary>
        /// Gets or sets the default dialog button for a question message
        /// </summary>
        /// <value>The default dialog button for a question message</value>
        public DialogResultCode DefaultButton
        {
            get 
            {
                return DialogResultCode.None;
            }
            set 
            {
            }
        }

        /// <summary>
        /// Gets a value indicating whether this tree node represents a virtual node.
        /// </summary>
        /// <value>
        /// <see langword="true"/> for node virtual message nodes; otherwise, <see langword="false"/>.
        /// </value>
        public bool IsVirtual
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the block list state of this virtual root node
        /// </summary>
        /// <value>The value of <see langword="false"/></value>
        public bool InBlackList
        {
            get { return false; }
            set { }
        }

        /// <summary>
        /// Gets the message code
        /// </summary>
        /// <remarks>The message code of a virtual root node is always 0</remarks>
        public MessageInfoCode MessageCode
        {
            // A new code with value 0 on every call.
            get { return new MessageInfoCode(0UL); }
        }        

        /// <summary>
        /// Gets the module name
        /// </summary>
        public string ModuleName
        {
            get { return String.Empty; }
        }

        /// <summary>
        /// Gets the parameter list
        /// </summary>
        public ICollection<IParameterListItem> Parameter
        {
            // A fresh empty list on every call, so anything a caller adds to it is lost.
            get { return new List<IParameterListItem>(0); }
        }

        /// <summary>
        /// Gets the process identifier which has produced this message
        /// </summary>
        public int ProcessId
        {
            get { return processId; }
        }

        /// <summary>
        /// Gets the product name
        /// </summary>
        public string ProductName
        {
            get { return String.Empty; }
        }

        /// <summary>
        /// Gets the stack identifier of this message (unique within the processid and its lifetime)
        /// </summary>
        public int StackId
        {
            get
            {
                // Zero until a factory assigns a value through SetStackId.
                return stackId;
            }
        }

        /// <summary>
        /// Gets or sets the status of the task
        /// </summary>
        /// <value>The task status.</value>
        public TaskStatus TaskStatus
        {
            get
            {
                return TaskStatus.NotApplicable;
            }
            set
            {
            }
        }

        /// <summary>
        /// Gets the thread identifier which has produced this message
        /// </summary>
        public int ThreadId
        {
            get { return threadId; }
        }

        /// <summary>
        /// Gets the timestamp when the event occurs
        /// </summary>
        /// <value>The timestamp when the event occurs</value>
        public DateTime TimeStamp
        {
            get { return this.timeStamp; }
        }

        /// <summary>
        /// Gets the tag.
        /// </summary>
        /// <value>The <see cref="IMessageDataTag"/> object associated with the message.</value>
        public IMessageDataTag Tag 
        {
            get
            {
                return null;
            }
        }

        #endregion

        #region IMessageDataInternal Members

        /// <summary>
        /// Sets the stack id (private). Private message data information copy constructor.
        /// </summary>
        /// <param name="stackId">StackId is the unique part of a message in one thread</param>
        public void SetStackId(int stackId)
        {
            // Called by MessageFactory, which draws the value from its rolling counter.
            this.stackId = stackId;
        }
        #endregion IMessageDataInternal Members

        #region IMessageRefCount Members

        /// <summary>
        /// Increments the current reference count
        /// </summary>
        /// <remarks>
        /// Uses a 'weighted' increment technique, to aviod many remote access calls for messages with many, many children.
        /// </remarks>
        public void ApplyRefWeight()
        {
            // note: the virtual root node is no proxy, the method of 'configuration > proxy > client > 'MessageRefWeight' makes only sense for the
            //       proxy. The proxy object represents a list of sub nodes 
            Interlocked.Add(ref this.refCount, (2 * MessageServiceConfiguration.MessageRefWeight - 1));
        }

        /// <summary>
        /// Increments the current reference count with the specified reference weight
        /// </summary>
        /// <param name="addRefWeight">Sets the reference weight. This is usually between 0-100 (used 0,50 or 100).
        /// 50 is the default value.</param>
        /// <remarks>
        /// Uses a 'weighted' increment technique, to aviod many remote access calls for for messages with many, many children.
        /// </remarks>
        public void ApplyRefWeight(int addRefWeight)
        {
            // Adds the given weight as is; a 0 leaves the count unchanged.
            Interlocked.Add(ref this.refCount, addRefWeight);
        }

        /// <summary>
        /// Gets the current reference count
        /// </summary>
        public int CurrentRefCount
        {
            get
            {
                return this.refCount;
            }
        }

        /// <summary>
        /// Releases the reference count by the given amount
        /// </summary>
        /// <param name="refWeight">Sets the reference weight. This is usually between 0-100 (used 0,50 or 100).
        /// 50 is the default value.</param>
        /// <returns>The value of the (new) reference count</returns>
        /// <remarks>
        /// <para>
        /// Uses a 'weighted' decrement technique, to avoid many remote access calls for messages with many, many children.
        /// </para>
        /// <para>
        /// When the (new) reference count becomes 0 the instance shall be disposed.
        /// The disposal shall be done by the instance owner, never by a component who is referencing it.
        /// </para>
        /// </remarks>
        public int ReleaseRefWeight(int refWeight)
        {
            // Returns the new count so the caller can tell when it reaches 0 and the owner should
            // dispose.
            return Interlocked.Add(ref this.refCount, -refWeight);
        }
        #endregion IMessageRefCount Members

        #region IMessageInternal Members

        /// <summary>
        /// Sets the parent (private)
        /// </summary>
        /// <param name="parent">Parent message in the hierarchy</param>
        public void SetParent(IMessage parent)
        {
            this.parent = parent;
        }
        #endregion
        #region Object overrides

        public override bool Equals(object obj)
        {
            // An exact type match is required, so a subclass instance never equals this node.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            return Equals((VirtualRootNode)obj);
        }

        public bool Equals(VirtualRootNode other)
        {
            if (other == null)
            {
                return false;
            }

            return this.id == other.id;
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }
        /// <summary>
        /// Generates the string representation of this virtual root node
        /// </summary>
        public override string ToString()
        {
            // String concatenation in a loop; long child lists make this cost grow with the square
            // of the length.
            string childs = String.Empty;
            int i = 1;
            // The children are enumerated under the list lock, as they are changed.
            lock (children)
            {
                foreach (IMessage m in this.children)
                {
                    childs = childs + String.Format("[C{0}={1}]", i++, m);
                }
            }
            return String.Format(CultureInfo.InvariantCulture,
                "{0}:Id={1}|RefCount={2}|ParentId={3}|Timestamp={4}|ProcessId={5}|ThreadId={6}|StackId={7}|Children=[{8}]",
                this.GetType(), this.id, this.refCount, (this.parent != null) ? this.parent.Id : Guid.Empty, this.timeStamp, this.processId, this.threadId, this.stackId, childs);
        }
        #endregion

        #region Operators
        /// <summary>
        /// Overloaded, so ordinary == comparisons use id equality and not reference equality.
        /// </summary>
        public static bool operator ==(VirtualRootNode a, VirtualRootNode b)
        {
            // If both are null, or both are same instance, return true.
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            // Return true if the fields match
            return a.Equals(b);
        }
        public static bool operator !=(VirtualRootNode a, VirtualRootNode b)
        {
            return !(a == b);
        }
        #endregion Operators

        #region Events
        /// <summary>
        /// New submessage event
        /// </summary>
        /// <remarks>This event is executed when a new submessage (child) is added</remarks>
        public event EventHandler<MessageEventArgs> NewSubMessage
        {
            add
            {
                // Created lazily on the first subscribe, so a node without listeners carries no
                // handler.
                if (this.newSubMessage == null)
                    this.newSubMessage = new RemoteEventHandler<MessageEventArgs>();

                this.newSubMessage.Event += value;
            }
            remove
            {
                // Removing also creates the handler, so unsubscribing before any subscribe still
                // works.
                if (this.newSubMessage == null)
                    this.newSubMessage = new RemoteEventHandler<MessageEventArgs>();
                this.newSubMessage.Event -= value;
            }
        }

        /// <summary>
        /// Submessage event fire handler
        /// </summary>
        /// <param name="newMessage">Message</param>
        private void FireNewSubMessage(IMessage newMessage)
        {
            if (this.newSubMessage != null && this.newSubMessage.NotNull)
            {
                IMessage senderProxy = this;
                IMessage messageProxy = newMessage;
                // A nonzero reference count means the node may be shared; both the sender and the
                // argument are then wrapped in NewSubMessageProxy before being sent.
                if (this.refCount != 0)
                {
                    senderProxy = new NewSubMessageProxy(this);
                    messageProxy = new NewSubMessageProxy(newMessage);
                }
                OnNewSubMessage(senderProxy, new MessageEventArgs(messageProxy));
            }
        }

        /// <summary>
        /// Handles the event <see cref="newSubMessage"/> event and calls all connected clients
        /// </summary>
        /// <param name="sender">Message</param>
        /// <param name="e">MessageEventArgs</param>
        private void OnNewSubMessage(object sender, MessageEventArgs e)
        {
            // Only reached through FireNewSubMessage, which checks that newSubMessage is not null.
            newSubMessage.Fire(sender, e);
        }
        #endregion Events
    }
}
