/*
 * Dispatches batches of messages through a tree of filter nodes. Each node tests every message
 * against its rule, hands the accepted ones to its registered callbacks asynchronously, and then
 * passes the same accepted ones to each child node, which filters them again. The static fields
 * are shared by every node: when MessageContainer is set, messages get reference weights and newly
 * seen ones are stored in that container before callbacks run. Each node's syncRoot guards its
 * callbacks and its children. Dispatch works on snapshots, so both can change during a run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

using torneTec.Common.MessageHandler.Storage;

namespace torneTec.Common.MessageHandler.Filter
{
    [DebuggerDisplay("FilterId={FilterId}; ParentId={ParentFilterId}; Filters={filters.Count}; Callbacks={newMessageCallbacks.Count}; CanExecute={CanExecute}")]
    public class MessageFilterChain
    {
        /// <summary>
        /// Starts at -1 so the first Interlocked.Increment hands out id 0. Ids are unique across
        /// all nodes in the process, which leaves -1 free to mean no parent.
        /// </summary>
        private static int nextFilterId = -1;

        /// <summary>
        /// Null means in-process mode (see InProcess). When set, ProcessNewMessages adds newly seen
        /// messages to it and adds reference weights to them.
        /// </summary>
        public static IMessageContainer              MessageContainer;
        /// <summary>
        /// Called by LogMessage with the text, the severity and a constant 0. With no handler set,
        /// errors are dropped silently.
        /// </summary>
        public static VoidFunctor<string, Severity, int> LogErrorHandler;
        public static IMessageConverter              MessageConverter;

        private IFilterRule     filterRule;
        private readonly int    filterId;
        private int             parentFilterId;

        public static ICustomTracer Tracer;

        public MessageFilterChain (IFilterRule filter) : this (filter, -1)
        {
        }

        public IEnumerable<MessageFilterChain> Filters
        {
            get { return filters.Values; }
        }

        public int FilterId
        {
            get { return filterId; }
        }

        public bool FilterChainEmpty
        {
            get { return filters.Count == 0; }
        }

        public bool CallbacksRegistered
        {
            get { return newMessageCallbacks.Count > 0; }
        }

        public object SyncRoot
        {
            get { return syncRoot; }
        }

        public bool CanExecute
        {
            // A node with neither callbacks nor children has nobody to deliver to, so Execute
            // returns before its rule is evaluated at all.
            get { return CallbacksRegistered || filters.Count > 0; }
        }

        public int ParentFilterId
        {
            get { return parentFilterId; }
            set { parentFilterId = value; }
        }

        protected static bool InProcess
        {
            get { return MessageContainer == null; }
        }

        #region private types

        /// <summary>
        /// Used as a set: the bool value is never read. Because entries are indexed by the
        /// delegate, registering an equal delegate twice keeps a single entry.
        /// </summary>
        private Dictionary<Action<IEnumerable<IMessageInfo>>, bool>  newMessageCallbacks    = new Dictionary<Action<IEnumerable<IMessageInfo>>, bool>();
        /// <summary>
        /// Children are keyed by their FilterId, so adding the same node again replaces it instead
        /// of duplicating it.
        /// </summary>
        private Dictionary<int, MessageFilterChain>                 filters                 = new Dictionary<int, MessageFilterChain>();
        private readonly object                                     syncRoot                = new object();

        #endregion

        public MessageFilterChain (IFilterRule filter, int parentFilterId)
        {
            filterRule = filter;
            filterId = Interlocked.Increment (ref nextFilterId);
            this.parentFilterId = parentFilterId;
        }

        public void RegisterCallback (Action<IEnumerable<IMessageInfo>> callback)
        {
            lock (syncRoot)
            {
                if (callback != null)
                    newMessageCallbacks[callback] = true;
            }
        }

        public void UnregisterCallback (Action<IEnumerable<IMessageInfo>> callback)
        {
            lock (syncRoot)
            {
                if (callback != null && newMessageCallbacks.ContainsKey (callback))
                    newMessageCallbacks.Remove (callback);
            }
        }

        public void AddFilter (MessageFilterChain filter)
        {
            if (filter != null)
            {
                lock (syncRoot)
                {
                    filters[filter.FilterId] = filter;
                    // The child records this node as its parent. A node added to several parents
                    // keeps only the last one's id, though it stays in each parent's dictionary.
                    filter.ParentFilterId = filterId;
                }
            }
        }

        public void RemoveFilter (MessageFilterChain filter)
        {
            if (filter != null)
            {
                lock (syncRoot)
                    filters.Remove (filter.FilterId);
            }
        }

        public void Clear()
        {
            lock (syncRoot)
            {
                filters.Clear();
                newMessageCallbacks.Clear();
            }
        }

        public void Execute (ICollection<IMessageInfo> messages)
        {
            if (!CanExecute)
                return;

            List<IMessageInfo> filteredMessages = new List<IMessageInfo>();

            foreach (IMessageInfo message in  messages) 
            {
                try
                {
                    // If the rule throws, the error is logged and only that message is left out.
                    if (filterRule.ExecuteFilter (message.Language, message.Message))
                        filteredMessages.Add (message);
                }
                catch (Exception e)
                {
                    LogMessage (String.Format ("Exception while executing new message filter id {0}: {1}", filterId, e.Message), Severity.Error);
                }
            }

            ProcessNewMessages (filteredMessages);
        }

        protected void ProcessNewMessages (ICollection<IMessageInfo> messages)
        {
            // An empty batch stops here, so child filters are not run either.
            if (messages.Count == 0)
                return;

            if (newMessageCallbacks.Count > 0)
            {
                IList<Action<IEnumerable<IMessageInfo>>> callbacks;
                
                lock (syncRoot)
                {
                    // Copying the keys under the lock lets callbacks be registered or removed
                    // while this batch is dispatched, including removal by AsyncCallCompleted.
                    callbacks = new List<Action<IEnumerable<IMessageInfo>>> (newMessageCallbacks.Keys);
                }

                // Each callback holds one share of the weight: with 3 callbacks, every message and
                // its parent get 3 * MessageRefWeight added.
                int refWeight = callbacks.Count;

                if (!MessageFilterChain.InProcess)
                {
                    IList<IMessage> newRemoteMessageSet = new List<IMessage>();
                    foreach (IMessageInfo messageInfo in messages)
                    {
                        IMessage message = messageInfo.Message;
                        IMessageRefCount messageRef = message as IMessageRefCount;
                        if (messageRef != null)
                        {
                            // A count of 0 means the message has not been stored yet, so only such
                            // messages go into the container. The check runs before the weight is
                            // added, which keeps later batches from storing the message again.
                            if (messageRef.CurrentRefCount == 0)
                                newRemoteMessageSet.Add (message);
                            messageRef.ApplyRefWeight (refWeight * MessageServiceConfiguration.MessageRefWeight);

                            if (message.Parent != null)
                            {
                                IMessageRefCount parentRef = message.Parent as IMessageRefCount;
                                parentRef.ApplyRefWeight (refWeight * MessageServiceConfiguration.MessageRefWeight);
                            }
                        }
                    }
                    if (newRemoteMessageSet.Count > 0)
                    {
                        lock (MessageContainer.SyncRoot)
                            MessageContainer.Add (newRemoteMessageSet);
                    }
                }

                foreach (Action<IEnumerable<IMessageInfo>> callback in callbacks)
                {
                    // BeginInvoke runs each callback on a thread-pool thread, so the callbacks
                    // share the same collection concurrently and this method does not wait for
                    // them. The callback itself is passed as state so AsyncCallCompleted can find
                    // it.
                    if (callback != null)
                        callback.BeginInvoke (messages, AsyncCallCompleted, callback);
                }
            }

            // next filters
            if (filters.Count > 0)
            {
                List<MessageFilterChain> filterChain;

                lock (syncRoot)
                    filterChain = new List<MessageFilterChain> (filters.Values);

                // Each child applies its own rule to this node's accepted messages, synchronously
                // and one child after another.
                foreach (MessageFilterChain filter in filterChain)
                {
                    // execute
                    filter.Execute (messages);
                }
            }
        }

        private void AsyncCallCompleted (IAsyncResult asyncResult)
        {
            // Runs when a callback finishes. EndInvoke rethrows any exception the callback threw,
            // and a failing callback is then unregistered, so later batches no longer reach it.
            Action<IEnumerable<IMessageInfo>> callback = asyncResult.AsyncState as Action<IEnumerable<IMessageInfo>>;
            if (callback != null)
            {
                try
                {
                    callback.EndInvoke (asyncResult);
                }
                catch (Exception e)
                {
                    lock (syncRoot)
                    {
                        newMessageCallbacks.Remove(callback);
                        LogMessage(String.Format("Exception during callback execution on filter {0}: '{1}' => Callback removed.", filterId, e.Message), Severity.Error);
                    }
                }
            }
        }

        internal static void LogMessage (string msgText, Severity severity)
        {
            if (LogErrorHandler != null)
                LogErrorHandler (msgText, severity, 0);
        }
    }
}
