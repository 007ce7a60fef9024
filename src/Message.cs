/*
 * Represents one message node: it wraps message data under a fixed id, resolves its localized text
 * through a resource container, and keeps a parent link plus a locked list of children.
 * AddChildMessage is where messages get linked; it detaches a child from any former parent, sets
 * the new parent and raises NewSubMessage. A reference count, changed only atomically and raised
 * by the filter chain when a message container is in use, decides whether subscribers get proxies.
 * Equality and hashing rest on the id alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Security.Permissions;
using System.Threading;

using torneTec.Common.MessageResourceHandler;
using torneTec.Common.MessageHandler.Storage;

namespace torneTec.Common.MessageHandler
{
    [Serializable]
    [DebuggerDisplay("Id={Id}; RefCount={CurrentRefCount}; Parent={Parent}; ChildCount={Children.Count}")]
    public sealed class Message : IMessage, IMessageRefCount, IMessageInternal, IEquatable<Message>
    {
        /// <summary>
        /// Excluded from serialization, so a deserialized copy holds null here.
        /// </summary>
        [NonSerialized]
        private ITextResourceContainer      resourceContainer;

        private IMessageDataInternal        messageData;
        private IMessage                    parent;

        private readonly Guid               id;
        private DialogResultCode            defaultButton;
        /// <summary>
        /// Only changed through Interlocked calls. A nonzero value also switches FireNewSubMessage
        /// to proxies.
        /// </summary>
        private int                         refCount = 0;
        private RemoteEventHandler<MessageEventArgs> newSubMessage = null;
        

        public Message (ITextResourceContainer resourceContainer, IMessageDataInternal data)
            : this (resourceContainer, null, data)
        {
            
        }

        public Message (ITextResourceContainer resourceContainer, IMessage parent, IMessageDataInternal data)
            : this (resourceContainer, parent, data, Guid.NewGuid())
        {
        }

        /// <summary>
        /// Initialized before any constructor body runs, whatever its position among the members.
        /// </summary>
        private MutableReadOnlyList<IMessage>   children = new MutableReadOnlyList<IMessage>();

        public Message (ITextResourceContainer resourceContainer, IMessage parent, IMessageDataInternal data, Guid id)
        {
            this.resourceContainer = resourceContainer;
            this.messageData = data;
            this.id = id;
            // Linking goes through the parent's AddChildMessage, which sets this.parent via
            // SetParent and fires the parent's NewSubMessage before the default button below is
            // chosen.
            if (parent != null)
                parent.AddChildMessage (this);                

            // An Error dialog thus starts with Cancel preselected, and any format not listed falls
            // back to None.
            switch (data.MessageCode.DialogInfo)
            {
                case DialogFormat.OK:
                case DialogFormat.Question:
                    defaultButton = DialogResultCode.OK;
                    break;
                case DialogFormat.Error:
                case DialogFormat.Admin:
                    defaultButton = DialogResultCode.Cancel;
                    break;
                case DialogFormat.OKCancel:
                case DialogFormat.QuestionCancel:
                    defaultButton = DialogResultCode.OKCancel;
                    break;
                case DialogFormat.NoDialog:
                    defaultButton = DialogResultCode.NoDialog;
                    break;
                default:
                    defaultButton = DialogResultCode.None;
                    break;
            }

        }

        #region IMessageResource

        public string GetHelpFile (CultureInfo language)
        {
            return resourceContainer.GetHelpFile (messageData.MessageCode.UniqueMessageId.MainModuleNumber,
                                                  messageData.MessageCode.UniqueMessageId.SubModuleNumber, language);
        }

        /// <summary>
        /// retrieves the message in the selected language.
        /// </summary>
        /// <param name="language">culture info of selected language.</param>
        /// <returns>the message for the selected language.</returns>
        public string GetMessageText (CultureInfo language)
        {
            return GetMessageText (language, false);
        }


        public string GetMessageText (CultureInfo language, bool preserveLinkParameter)
        {
            // The text is looked up by the module numbers and code of the unique id, then
            // MessageHelper fills its placeholders from the data parameters, with
            // preserveLinkParameter passed on unchanged.
            UniqueMessageId umid = Data.MessageCode.UniqueMessageId;

            string message = resourceContainer.GetMessageText (umid.MainModuleNumber , umid.SubModuleNumber, umid.MessageCode, language);
            return MessageHelper.ReplaceParameterPlaceholder (message, Data.Parameter, language, preserveLinkParameter);
        }
        #endregion


        #region IMessageInternal Members

        public void AddChildMessage (IMessage message)
        {
            if (message == null)
                throw new ArgumentNullException ("message");

            // Adding a message that is already a child here does nothing: no duplicate entry and
            // no event.
            if (message.Parent as Message == this)
                    return;

            if (message.Parent != null)
            {
                // RemoveChildMessage throws ArgumentOutOfRangeException when the old parent does
                // not list the message. That case is ignored so the move still completes.
                try
                {
                    message.Parent.RemoveChildMessage (message);
                }
                catch (ArgumentOutOfRangeException) { }
            }

            IMessageInternal msgIntern = message as IMessageInternal;
            // Messages that implement IMessageInternal get their parent field set directly; others
            // go through the Parent setter.
            if (msgIntern != null)
                msgIntern.SetParent (this);
            else
                message.Parent = this;

            lock (children)
                children.Add (message);

            // Raised after the children lock is released.
            FireNewSubMessage (message);
        }


        public void RemoveChildMessage (IMessage message)
        {
            bool removed = false;
            lock (children)
                removed = children.Remove (message);

            // The child's parent link is cleared only when it was listed. Anything else, null
            // included, throws.
            if (removed == true)
            {
                IMessageInternal msgIntern = message as IMessageInternal;
                if (msgIntern != null)
                    msgIntern.SetParent (null);
                else
                    message.Parent = null;
            }
            else
            {
                string msg = message != null  
                           ? String.Format("Message not found: {0}", message.Id)
                           : "Message not found";
                throw new ArgumentOutOfRangeException("message", msg);
            }
        }

        /// <summary>
        /// Gets the parent message of this message. If no parent is associated the result is null.
        /// </summary>
        public IMessage Parent
        {
            get { return parent; }
            set { }
        }


        /// <summary>
        /// Gets a list of child messaes associated to this message
        /// </summary>
        public IList<IMessage> Children
        {
            get { return children; }
        }

        #endregion

        #region IMessage Members

        public IMessageData Data
        {
            get { return messageData; }
        }

        public Guid Id
        {
            get { return id; }
        }

        public DialogResultCode DefaultButton
        {
            get { return defaultButton; }
            set { defaultButton = value; }
        }

        public bool IsVirtual 
        {
            get { return false;  }
        }

        public event EventHandler<MessageEventArgs> NewSubMessage
        {
            add
            {
                // The handler object is created on the first add or remove, so removing from a
                // message with no subscribers still allocates it.
                if (newSubMessage == null)
                    newSubMessage = new RemoteEventHandler<MessageEventArgs> ();
                newSubMessage.Event += value;
            }

            remove
            {
                if (newSubMessage == null)
                    newSubMessage = new RemoteEventHandler<MessageEventArgs> ();
                newSubMessage.Event -= value;
            }
        }

        #endregion

        #region IMessageRefCount
        public void ApplyRefWeight ()
        {
            // Adds 2 * MessageRefWeight - 1 in one atomic step; with a weight of 3, for example,
            // the count rises by 5.
            Interlocked.Add (ref refCount, (2 * MessageServiceConfiguration.MessageRefWeight) - 1);
        }

        public void ApplyRefWeight (int addRefWeight)
        {
            Interlocked.Add (ref refCount, addRefWeight);
        }

        public int CurrentRefCount
        {
            get { return refCount; }
        }

        public int ReleaseRefWeight (int refWeight)
        {
            // Returns the count after subtraction, so callers can test the result without a second
            // read.
            return Interlocked.Add (ref refCount, -refWeight);
        }
        #endregion

        public void SetParent (IMessage parent)
        {
            this.parent = parent;
        }


        #region IEquatable Members

        public override bool Equals (object obj)
        {
            // An exact type match is required; the typed overload then compares ids.
            if (obj == null || GetType () != obj.GetType ())
                return false;

            return Equals ((Message)obj);
        }

        public bool Equals (Message other)
        {
            if (other == null)
                return false;

            // Two instances with the same Guid are equal even if their data or parent differ,
            // which matches GetHashCode below.
            return id == other.id;
        }

        public override int GetHashCode ()
        {
            return id.GetHashCode ();
        }

        #endregion

        public override string ToString ()
        {
            string additionalMessageInfos = string.Empty;

            int childNumber = 1;
            // Each child is formatted through its own ToString, so the whole subtree is nested
            // into this string, with children numbered from 1.
            lock (children)
                foreach (IMessage m in children)
                    additionalMessageInfos += string.Format ("[C{0}={1}]", childNumber++, m);

            // Guid.Empty is printed when there is no parent.
            return String.Format (CultureInfo.InvariantCulture, "Id={0}|RefCount={1}|ParentId={2}|Button={3}|Data={4}|Children=[{5}]", id, refCount, parent != null ? parent.Id : Guid.Empty, defaultButton, messageData, additionalMessageInfos);
        }

        #region operators

        public static bool operator == (Message a, Message b)
        {
            // If both are null, or both are same instance, return true.
            if (Object.ReferenceEquals (a, b))
                return true;

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
                return false;

            // Return true if the fields match:
            return a.Equals (b);
        }

        public static bool operator != (Message a, Message b)
        {
            return !(a == b);
        }

        #endregion

        #region internals
        private void FireNewSubMessage (IMessage newMessage)
        {
            // Nothing is built when there is no handler object, or when its NotNull check fails.
            if (newSubMessage != null && newSubMessage.NotNull)
            {
                // handle the cross domain calls with the help of NewSubMessageProxy.
                IMessage sourceMessage = this;
                IMessage targetMessage = newMessage;
                if (refCount != 0)
                {
                    // this message was send to the controller - we must handle cross domain calls
                    sourceMessage = new NewSubMessageProxy (this);
                    // Both sender and child are wrapped, so subscribers receive NewSubMessageProxy
                    // instances instead of the messages themselves.
                    targetMessage = new NewSubMessageProxy (newMessage);
                }

                OnNewSubMessage (sourceMessage, new MessageEventArgs (targetMessage));
            }
        }


        private void OnNewSubMessage (object sender, MessageEventArgs e)
        {
            newSubMessage.Fire (sender, e);
        }

        #endregion

    }
}
