using System;
using System.Collections.Generic;
using torneTec.Common.MessageHandler.Storage;
using System.Globalization;
using System.Diagnostics;
using System.Threading;
using System.Security.Permissions;

namespace torneTec.Common.MessageHandler.Filter
{
    /// <summary>
    /// Filter manager to filter new messages and deliver filter results to the subscribed clients.
    /// </summary>
    [DebuggerDisplay("Filters={filterChainMap.Count}; MessageCount={messageQueue.Count}")]
    public sealed class MessageFilterChainManager : MarshalByRefObject, INewMessageFilterRegistrar, IDisposable
    {
        /// <summary>
        /// Messages wait here with the culture they arrived with. DoFilter swaps the whole queue
        /// for a fresh one under the lock, so producers never touch a queue being filtered.
        /// </summary>
        Queue<KeyValuePair<IMessage, CultureInfo>> messageQueue = new Queue<KeyValuePair<IMessage, CultureInfo>>();
        RootFilterChain rootFilter;
        /// <summary>
        /// Maps every registered filter id, the root included, to its chain. FilterCount subtracts
        /// one for the root entry, so the root must always stay in this map.
        /// </summary>
        Dictionary<int, MessageFilterChain> filterChainMap = new Dictionary<int, MessageFilterChain>();
        /// <summary>
        /// True while a filter pass is pending or running. AddMessage only signals the thread when
        /// this is false, and DoFilter clears it in its finally block.
        /// </summary>
        bool isFiltering;
        Thread filterThread;
        ICustomTracer tracer;
        readonly Object syncRoot = new Object();
        AutoResetEvent waitHandle;
        VoidFunctor<string, Severity, int> logErrorHandler;
        bool inProc;
        bool disposed;

        #region Ctors
        /// <summary>
        /// Initializes a new instance of the <see cref="MessageFilterChainManager"/> class.
        /// </summary>
        /// <param name="msgContainer">The message container.</param>
        /// <param name="logErrorHandler">The log error handler.</param>
        /// <param name="converter">The converter.</param>
        /// <exception cref="ArgumentNullException"></exception>
        public MessageFilterChainManager(IMessageContainer msgContainer, VoidFunctor<string, Severity, int> logErrorHandler, IMessageConverter converter)
            : this(msgContainer, logErrorHandler, converter, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageFilterChainManager"/> class.
        /// </summary>
        /// <param name="msgContainer">The message container.</param>
        /// <param name="logErrorHandler">The log error handler.</param>
        /// <param name="converter">The converter.</param>
        /// <param name="trace">if set to <c>true</c> enables trace messages on debug and trace output.</param>
        /// <exception cref="ArgumentNullException"></exception>
        public MessageFilterChainManager(IMessageContainer msgContainer, VoidFunctor<string, Severity, int> logErrorHandler, IMessageConverter converter, bool trace)
        {
            if (converter == null) throw new ArgumentNullException("converter");

            // The filter chains share static container, converter, handler and tracer settings, so
            // a second manager built in the same process replaces them for every chain.
            this.tracer = new CustomTracer(trace, this.GetType().Name);
            this.logErrorHandler = logErrorHandler;
            MessageFilterChain.MessageContainer = msgContainer;
            MessageFilterChain.LogErrorHandler = logErrorHandler;
            MessageFilterChain.MessageConverter = converter;
            MessageFilterChain.Tracer = this.tracer;
            // A null container selects inline mode: no background thread or wait handle is
            // created, and AddMessage filters on the calling thread.
            this.inProc = msgContainer == null;
            this.Initialize();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageFilterChainManager"/> class.
        /// </summary>
        /// <param name="msgContainer">The message container.</param>
        /// <param name="logErrorHandler">The log error handler.</param>
        /// <param name="converter">The converter.</param>
        /// <param name="tracer">The trace handler.</param>
        /// <exception cref="ArgumentNullException"></exception>
        public MessageFilterChainManager(IMessageContainer msgContainer, VoidFunctor<string, Severity, int> logErrorHandler, 
                                         IMessageConverter converter, ICustomTracer tracer)
        {
            if (converter == null) throw new ArgumentNullException("converter");

            this.tracer = tracer != null ? tracer : new CustomTracer(false, this.GetType().Name);
            this.logErrorHandler = logErrorHandler;
            MessageFilterChain.MessageContainer = msgContainer;
            MessageFilterChain.LogErrorHandler = logErrorHandler;
            MessageFilterChain.MessageConverter = converter;
            // The parameter is assigned here rather than this.tracer, so a null tracer leaves the
            // chains with null while the manager uses the fallback.
            MessageFilterChain.Tracer = tracer;
            this.inProc = msgContainer == null;
            this.Initialize();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the root filter id.
        /// </summary>
        public int RootFilterId { get { return this.rootFilter.FilterId; } }

        /// <summary>
        /// Gets a value indicating whether this instance can filter messages.
        /// </summary>
        public bool CanFilter { get { return this.rootFilter.CanExecute; } }

        /// <summary>
        /// Gets the filter count.
        /// </summary>
        public int FilterCount { get { return this.filterChainMap.Count - 1; } }
        #endregion

        #region INewMessageFilterRegistrar Members
        /// <summary>
        /// Register a new filter for filtering.
        /// </summary>
        /// <param name="filterRule">The new filter rule.</param>
        /// <param name="callback">The callback.</param>
        /// <returns>Filter id.</returns>
        public int Register(IFilterRule filterRule, Action<IEnumerable<IMessageInfo>> callback)
        {
            // on root filter
            return this.Register(this.RootFilterId, filterRule, callback);
        }

        /// <summary>
        /// Register a new filter for filtering.
        /// </summary>
        /// <param name="parentFilterId">The parent filter id.</param>
        /// <param name="filterRule">The new filter rule.</param>
        /// <param name="callback">The callback.</param>
        /// <returns>Filter id.</returns>
        public int Register(int parentFilterId, IFilterRule filterRule, Action<IEnumerable<IMessageInfo>> callback)
        {
            // Stays -1 when the parent id is unknown; the caller then gets -1 and an error is
            // logged.
            var filterId = -1;

            lock (this.syncRoot)
            {
                if (this.filterChainMap.ContainsKey(parentFilterId))
                {
                    // Parent filter found
                    var parentFilter = this.filterChainMap[parentFilterId];

                    // With a null rule no new chain is made: the returned id is the parent's and
                    // any callback is attached to the parent chain.
                    filterId = parentFilterId;
                    var newFilter = parentFilter;

                    if (filterRule != null)
                    {
                        // We have a new filter rule
                        newFilter = new MessageFilterChain(filterRule);

                        filterId = newFilter.FilterId;
                        parentFilter.AddFilter(newFilter);
                        // The new chain is added both under its parent and to the flat map, so it
                        // can later be found by id for nesting, callbacks and removal.
                        this.filterChainMap[filterId] = newFilter;
                    }

                    if (callback != null)
                    {
                        // We have a callback for the new filter
                        newFilter.RegisterCallback(callback);
                    }

                    tracer.TraceMessage("Register filter. ParentFilter ({0}), new FilterId ({1})", parentFilterId, filterId);
                }
            }

            // Logged after the lock is released so the error handler does not run while the lock
            // is held.
            if (-1 == filterId) LogMessage(string.Format("Failed to register on parent filter id: {0}", parentFilterId), Severity.Error);

            return filterId;
        }
        
        /// <summary>
        /// Unregisters the callback.
        /// </summary>
        /// <param name="parentFilterId">The parent filter id.</param>
        /// <param name="filterId">The filter id.</param>
        public void UnregisterFilter(int parentFilterId, int filterId)
        {
            // The parent id is ignored; the parent is taken from the filter's own ParentFilterId.
            this.UnregisterFilter(filterId);
        }

        /// <summary>
        /// Unregisters the filter.
        /// </summary>
        /// <param name="filterId">The filter id.</param>
        public void UnregisterFilter(int filterId)
        {
            // Cannot remove root filter
            if (this.RootFilterId == filterId) return;

            lock (this.syncRoot)
            {
                MessageFilterChain filter;
                if (this.filterChainMap.TryGetValue(filterId, out filter))
                {
                    var parentFilterId = filter.ParentFilterId;
                    // If the parent is no longer mapped, the filter stays registered and only a
                    // warning is logged.
                    if (!this.filterChainMap.ContainsKey(parentFilterId))
                    {
                        LogMessage(string.Format("Unregister filter, parent filter id {0} not found", parentFilterId), Severity.Warning);
                        return;
                    }

                    // Descendants are removed from the map first, while the subtree is still
                    // linked, then the filter is detached from its parent and dropped.
                    this.RemoveFilterChain(filter);

                    this.filterChainMap[parentFilterId].RemoveFilter(filter);
                    this.filterChainMap.Remove(filterId);
                    tracer.TraceMessage("Unregistered filter id {0} from filter chain id {1}", filterId, parentFilterId);
                }
                else
                {
                    LogMessage(string.Format("Unregister filter, filter id {0} not found", filterId), Severity.Warning);
                }
            }
        }

        /// <summary>
        /// Unregisters the callback.
        /// </summary>
        /// <param name="filterId">The filter id.</param>
        /// <param name="callback">The callback.</param>
        public void UnregisterCallback(int filterId, Action<IEnumerable<IMessageInfo>> callback)
        {
            lock (this.syncRoot)
            {
                if (this.filterChainMap.ContainsKey(filterId))
                {
                    // Filter chain found
                    var filter = this.filterChainMap[filterId];
                    filter.UnregisterCallback(callback);

                    tracer.TraceMessage("Unregistered callback from filter chain id: {0}", filterId);
                }
                else
                {
                    LogMessage(string.Format("Unregister callback, filter id {0} not found", filterId), Severity.Warning);
                }
            }
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            // A null lease makes the remoting object live until the application domain unloads
            // instead of expiring after the default lease time.
            return null;
        }

        /// <summary>
        /// Unregisters all filters and callbacks.
        /// </summary>
        public void UnregisterAllFilters()
        {
            lock (this.syncRoot)
            {
                tracer.TraceMessage("Unregister all Filters");
                this.rootFilter.Clear();
                this.filterChainMap.Clear();
                // The root is put back after clearing, since registration and FilterCount rely on
                // the root id being present.
                this.filterChainMap[rootFilter.FilterId] = rootFilter;
            }
        }
        #endregion

        #region NewMessageFilter Members
        /// <summary>
        /// Add a message for filtering.
        /// </summary>
        /// <param name="message">The new message.</param>
        /// <param name="language">The language.</param>
        public void AddMessage(IMessage message, CultureInfo language)
        {
            // Messages are silently dropped while the root cannot execute, and a null message is
            // ignored.
            if (this.CanFilter && message != null)
            {
                lock (this.syncRoot)
                {
                    this.messageQueue.Enqueue(new KeyValuePair<IMessage, CultureInfo>(message, language));

                    if (!inProc)
                    {
                        // only filter if we are not currently filtering
                        if (!this.isFiltering)
                        {
                            this.isFiltering = true;

                            // Wakes the filter thread. The AutoResetEvent releases one wait per
                            // Set, and isFiltering keeps extra Sets from piling up while a pass is
                            // pending.
                            this.waitHandle.Set();
                        }
                    }
                    else
                    {
                        // Give other threads a chance to do their job
                        Thread.Sleep(0);

                        // Runs inside the lock, so in inline mode the callbacks execute on the
                        // caller's thread while the lock is held. The lock is reentrant for
                        // DoFilter's own locking.
                        this.DoFilter();
                    }
                }
            }
        }

        /// <summary>
        /// Add a list of messages for filtering.
        /// </summary>
        /// <param name="messages">The messages.</param>
        /// <param name="language">The language.</param>
        public void AddMessages(IEnumerable<IMessage> messages, CultureInfo language)
        {
            if (this.CanFilter && messages != null)
            {
                lock (this.syncRoot)
                {
                    // Null entries in the list are queued as they are; only AddMessage filters out
                    // a null message.
                    foreach (var message in messages)
                    {
                        this.messageQueue.Enqueue(new KeyValuePair<IMessage, CultureInfo>(message, language));
                    }

                    if (!inProc)
                    {
                        // only filter if we are not currently filtering
                        if (!this.isFiltering)
                        {
                            this.isFiltering = true;

                            this.waitHandle.Set();
                        }
                    }
                    else if (rootFilter.CanExecute)
                    {
                        // Give other threads a chance to do their job
                        Thread.Sleep(0);

                        this.DoFilter();
                    }
                }
            }
        }
        #endregion

        #region Private

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        void Initialize()
        {
            this.rootFilter = new RootFilterChain();
            // The root must be mapped before any Register call, because registering without a
            // parent id targets the root id.
            this.filterChainMap[rootFilter.FilterId] = rootFilter;

            if (!inProc)
            {
                this.waitHandle = new AutoResetEvent(false);

                this.filterThread = new Thread(this.StartFilter);
                this.filterThread.Name = "NewMessageFilter";
                // A background thread does not keep the process alive; the loop in StartFilter
                // runs until Dispose.
                this.filterThread.IsBackground = true;
                this.filterThread.Start();
            }
        }

        /// <summary>
        /// Removes the filter chain.
        /// </summary>
        /// <param name="filter">The filter.</param>
        void RemoveFilterChain(MessageFilterChain filter)
        {            
            if (filter != null)
            {
                foreach (var child in filter.Filters)
                {
                    // Depth first: grandchildren leave the map before their parent chain is
                    // cleared, so no id stays mapped to a detached chain.
                    RemoveFilterChain(child);
                    this.filterChainMap.Remove(child.FilterId);
                }

                filter.Clear();
            }
        }

        /// <summary>
        /// The loop to filter new messages.
        /// </summary>
        void StartFilter()
        {
            while (!this.disposed)
            {
                // Blocks until AddMessage or AddMessages signals that messages were queued, or
                // Dispose ends the loop.
                this.waitHandle.WaitOne();

                if (!this.disposed && this.rootFilter.CanExecute)
                {
                    try
                    {
                        this.DoFilter();
                    }
                    catch (Exception error)
                    {
                        // The exception is logged and the loop keeps going, so one failing filter
                        // pass does not end the filter thread.
                        LogMessage(string.Format("NewMessageFilter thread exception: {0}", error.Message), Severity.Fatal);

                        var traceLogger = tracer as ICustomTraceLogger;
                        if (traceLogger != null)
                        {
                            traceLogger.LogException(error, "NewMessageFilter thread exception");
                        }
                    }
                }
                else this.isFiltering = false;
            }
        }

        /// <summary>
        /// Does the filtering.
        /// </summary>
        void DoFilter()
        {
            try
            {
                tracer.TraceMessage("Begin NewMessageFilter loop");

                Queue<KeyValuePair<IMessage, CultureInfo>> queue;
                do
                {
                    lock (this.syncRoot)
                    {
                        // The queue is taken and replaced under the lock; filtering then runs
                        // outside it on the taken queue, so adders are not blocked by slow
                        // filters.
                        queue = this.messageQueue;
                        this.messageQueue = new Queue<KeyValuePair<IMessage, CultureInfo>>();
                    }
                    tracer.TraceMessage("Execute root filter. MessageQueue: #{0}", queue.Count);

                    this.rootFilter.Execute(queue);
                }
                while (this.messageQueue.Count > 0);
            }
            finally
            {
                // Cleared even when a filter throws, so a later AddMessage can start a new pass. It
                // is cleared under the lock, and a message queued after the last check signals a
                // new pass, since its AddMessage did not.
                lock (this.syncRoot)
                {
                    this.isFiltering = !this.inProc && this.messageQueue.Count > 0;
                    if (this.isFiltering) this.waitHandle.Set();
                }
                tracer.TraceMessage("End NewMessageFilter loop");
            }
        }

        /// <summary>
        /// Logs the message.
        /// </summary>
        /// <param name="msgText">The message.</param>
        /// <param name="severity">The severity level.</param>
        void LogMessage(string msgText, Severity severity)
        {
            if (this.logErrorHandler != null) this.logErrorHandler(msgText, severity, 0);
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Gibt alle vom <see cref="MessageFilterChainManager"/> verwendeten Ressourcen frei.
        /// </summary>
        /// <filterpriority>2</filterpriority>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }   

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        void Dispose(bool disposing)
        {       
            if (disposing)
            {
                // A second Dispose call returns here. The filter thread is woken to end its loop
                // and joined before the wait handle is released.
                if (disposed) return;

                try
                {
                    this.disposed = true;
                    if (this.waitHandle != null)
                    {
                        this.waitHandle.Set();
                        this.filterThread.Join();
                        this.waitHandle.Close();
                        this.waitHandle = null;
                    }
                    
                }
                catch (Exception ex)
                {
                    tracer.TraceMessage("Exception on Dispose: {0}", ex.Message);
                }                
            }
        }
        #endregion
    }
}
