using System;
using System.Collections.Generic;
using System.Threading;
using torneTec.Common.MessageHandler.Storage;
using torneTec.Common.MessageHandler.Queries;
using System.Diagnostics;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Concrete message container that stores all messages in memory. Uses a Dictionary for message and id mapping. 
    /// This class is designed for thread safe use.
    /// </summary>
  [DebuggerDisplay("Count={Count}; Timeout={queryMessageTimeout}")]
    public sealed class MessageMap : IMessageContainer
    {
        #region Private Fields
        /// <summary>
        /// Messages missing from the map whose timestamp is younger than this are reported as a
        /// query timeout instead of not found. With the default zero, every missing message is
        /// reported as not found.
        /// </summary>
        TimeSpan queryMessageTimeout;
        readonly Dictionary<Guid, IMessage> messageMap = new Dictionary<Guid, IMessage>();
        /// <summary>
        /// Methods here do not lock; callers are expected to lock SyncRoot around access to the
        /// dictionary.
        /// </summary>
        readonly Object syncRoot = new Object();
        #endregion

        #region Ctors
        /// <summary>
        /// Initializes a new instance of the <see cref="MessageMap"/> class.
        /// </summary>
        public MessageMap() : this(TimeSpan.Zero) { }


        /// <summary>
        /// Initializes a new instance of the <see cref="MessageMap"/> class.
        /// </summary>
        /// <param name="queryMessageTimeout">The timeout used to resolve the result of a message query.</param>
        public MessageMap(TimeSpan queryMessageTimeout) 
        {
            this.queryMessageTimeout = queryMessageTimeout;
        }
        #endregion

        #region Message Handling
        /// <summary>
        /// Method to add a range of messages to the container.
        /// </summary>
        /// <param name="messages">The messages to add.</param>
        public void Add(IEnumerable<IMessage> messages)
        {
            foreach (var message in messages)
            {
                // The indexer overwrites any message already stored under the same id, so a
                // duplicate id replaces the older message instead of throwing.
                this.messageMap[message.Id] = message;
            }
        }

        /// <summary>
        /// Method to add a message to the container.
        /// </summary>
        /// <param name="message">The message to add.</param>
        public void Add(IMessage message)
        {
            this.messageMap[message.Id] = message;
        }

        /// <summary>
        /// Removes all messages from the container.
        /// </summary>
        public void Clear()
        {
            this.messageMap.Clear();
        }

        /// <summary>
        /// Gets the message with the specified id or null if the message cannot be found.
        /// </summary>
        /// <param name="id">The id of the message to return.</param>
        /// <returns>The message or null.</returns>
        public IMessage GetMessage(Guid id)
        {
            IMessage message = null;
            this.messageMap.TryGetValue(id, out message);

            return message;
        }

        /// <summary>
        /// Returns the message with the specified id.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>The message.</returns>
        public QueryMessage GetMessage(IProxyMessageInfo message)
        {
            IMessage msg;
            var hasMessage = this.messageMap.TryGetValue(message.Id, out msg);

            var queryResult = hasMessage ? QueryResult.MessageFound : QueryResult.MessageNotFoundInMessageContainer;

            if (!hasMessage)
            {
                // handling for not yet stored messages.
                var diff = DateTime.Now.Subtract(message.TimeStamp);
                // A message not yet stored is taken to be still on its way. For example, with a 5
                // second timeout, a message stamped 2 seconds ago gives MessageQueryTimeout, and
                // one stamped 7 seconds ago gives MessageNotFoundInMessageContainer.
                if (diff < this.queryMessageTimeout)
                {
                    queryResult = QueryResult.MessageQueryTimeout;
                }
            }

            // msg is null when the message was not found; the id comes from the query so the
            // caller can match the result.
            return new QueryMessage(msg, message.Id, queryResult);
        }

        /// <summary>
        /// Returns a collection of messages.
        /// </summary>
        /// <param name="messages">The list of messages to return.</param>
        /// <returns>A collection of messages.</returns>
        public ICollection<QueryMessage> GetMessages(IEnumerable<IProxyMessageInfo> messages)
        {
            var queries = new List<QueryMessage>();
            IMessage msg;
            QueryResult queryResult;
            TimeSpan diff;

            foreach (var message in messages)
            {
                var hasMessage = this.messageMap.TryGetValue(message.Id, out msg);
                queryResult = hasMessage ? QueryResult.MessageFound : QueryResult.MessageNotFoundInMessageContainer;

                if (!hasMessage)
                {
                    // handling for not yet stored messages.
                    diff = DateTime.Now.Subtract(message.TimeStamp);
                    if (diff < this.queryMessageTimeout)
                    {
                        queryResult = QueryResult.MessageQueryTimeout;
                    }
                }

                queries.Add(new QueryMessage(msg, message.Id, queryResult));
            }
            return queries;
        }

        /// <summary>
        /// Removes messages with a list of message ids.
        /// </summary>
        /// <param name="ids">The collection of message ids.</param>
        public void Remove(IEnumerable<Guid> ids)
        {
            foreach (var id in ids)
            {
                this.messageMap.Remove(id);
            }
        }

        /// <summary>
        /// Remove the message with the given id.
        /// </summary>
        /// <param name="id">The messages id.</param>
        /// <returns>True if succeeded, false if the message was not found.</returns>
        public bool Remove(Guid id)
        {
            // Removing an id that is not stored returns false and does not throw.
            return this.messageMap.Remove(id);
        }

        /// <summary>
        /// Returns the SyncRoot object used to modify message containers.
        /// </summary>
        public object SyncRoot
        {
            get { return this.syncRoot; }
        }

        /// <summary>
        /// Returns the count of all messages in the Map, globally, includes all reference counts. This property is subject to changes.
        /// </summary>
        public int Count
        {
            get { return this.messageMap.Count; }
        }

        /// <summary>
        /// Adds the message to the Map an references the message in the Map.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="addRefParent">True if also the parent reference should be added </param>
        public void CheckedAddAndAddRef(IMessage message, bool addRefParent)
        {
            var refCountMessage = message as IMessageRefCount;
            if (refCountMessage != null)
                refCountMessage.ApplyRefWeight(MessageServiceConfiguration.MessageRefWeight);
            if (addRefParent)
            {
                var refParent = message.Parent as IMessageRefCount;
                if (refParent != null)
                    refParent.ApplyRefWeight(MessageServiceConfiguration.MessageRefWeight);
            }
            this.messageMap[message.Id] = message;
        }

        /// <summary>
        /// Adds the enumeration of messages to the Map an references the messages in the Map.
        /// </summary>
        /// <param name="messages">The message collection.</param>
        /// <param name="addRefParents">True if also the parent references should be added </param>
        public void CheckedAddAndAddRef(IEnumerable<IMessage> messages, bool addRefParents)
        {
            // The flag is tested once outside the loop, so the parent check is skipped for the
            // whole batch when it is false.
            if (!addRefParents)
            {
                foreach (var msg in messages)
                {
                    var refCountMsg = msg as IMessageRefCount;
                    if (refCountMsg != null)
                        refCountMsg.ApplyRefWeight(MessageServiceConfiguration.MessageRefWeight);
                    this.messageMap[msg.Id] = msg;
                }
            }
            else
            {
                foreach (var msg in messages)
                {
                    var refCountMsg = msg as IMessageRefCount;
                    if (refCountMsg != null)
                        refCountMsg.ApplyRefWeight(MessageServiceConfiguration.MessageRefWeight);
                    // A message without a parent that counts references gets no parent weight.
                    refCountMsg = msg.Parent as IMessageRefCount;
                    if (refCountMsg != null)
                        refCountMsg.ApplyRefWeight(MessageServiceConfiguration.MessageRefWeight);
                    this.messageMap[msg.Id] = msg;
                }
            }
        }
        #endregion
    }
}
