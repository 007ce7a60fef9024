namespace torneTec.Common.MessageHandler
{
    using System;
    using System.Threading;
    using System.Diagnostics;
    using System.Collections.Generic;

    /// <summary>
    /// Manager for managing the current attached client processes
    /// </summary>
    [DebuggerDisplay("Clients={Clients}")]
    public sealed class ClientManager : IDisposable
    {
        #region Attributes

        /// <summary>
        /// Map of all active clients (process identifiers, connection timestamp)
        /// </summary>
        private Dictionary<int, DateTime> clientMap = new Dictionary<int, DateTime>();

        /// <summary>
        /// Timer for delayed cleanup action on closed clients
        /// </summary>
        private Timer timer;

        /// <summary>
        /// Timespan for periodical checks of alive clients
        /// </summary>
        private TimeSpan keepAliveTimeout;

        /// <summary>
        /// ICustomTracer for tracing
        /// </summary>
        private ICustomTracer tracer;

        /// <summary>Avoid multiple dispose call.</summary>
        private bool disposed;

        #endregion

        #region Events

        /// <summary>
        /// Event is raised when the last client has been removed
        /// </summary>
        public event EventHandler<EventArgs> LastClientRemoved;

        /// <summary>
        /// Event is raised when the first client registers
        /// </summary>
        public event EventHandler<EventArgs> FirstClientRegistered;

        #endregion            

        #region Properties

        /// <summary>
        /// Gets the number of currently registered clients
        /// </summary>
        public int Clients { get { return clientMap.Count; } }

        #endregion

        #region ctor

        /// <summary>
        /// Initializes this instance
        /// </summary>
        public ClientManager() : this(TimeSpan.FromMinutes(15), TimeSpan.Zero, TimeSpan.FromSeconds(180), null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientManager"/> class.
        /// </summary>
        public ClientManager(TimeSpan checkAliveIntervall, TimeSpan dueTime, TimeSpan keepAliveTimeout, ICustomTracer tracer)
        {
            // A client whose last keep-alive is older than this is removed by the timer.
            this.keepAliveTimeout = keepAliveTimeout;
            // Falls back to a default tracer so trace calls never meet a null.
            this.tracer = tracer != null ? tracer : new CustomTracer(true, this.GetType().FullName);
            // The timer starts at once, so OnTimer can run before the constructor returns to its
            // caller.
            timer = new Timer(OnTimer, null, dueTime, checkAliveIntervall);
        }
        #endregion ctor

        #region Methods

        /// <summary>
        /// Adds a client to the manager
        /// </summary>
        /// <param name="processId">The process identifier of the client that connects to the message service.</param>
        public void AddClient(int processId)
        {
            lock (clientMap)
            {
                // Checked before the insert: the event fires only when the map goes from empty to
                // one. FirstClientRegistered runs inside the lock, so handlers must not call back
                // into this manager from another thread.
                if (clientMap.Count == 0)
                {
                    tracer.TraceMessage("FirstClientRegistered: {0}", processId);
                    this.OnFirstClientRegistered();
                }
                // The indexer adds or overwrites, so a repeated registration only refreshes the
                // timestamp.
                clientMap[processId] = DateTime.Now;
                tracer.TraceMessage("AddClient {0}. Clients #{1}", processId, clientMap.Count);
            }
        }

        public void KeepAlive(int processId)
        {
            DateTime now;
            lock (clientMap)
            {
                tracer.TraceMessage("KeepAlive call from client {0}", processId);
                // A keep-alive from an unknown process is ignored; it does not re-register that
                // process.
                if (clientMap.ContainsKey(processId))
                {
                    now = DateTime.Now;
                    tracer.TraceMessage("Update client {0} keep alive time {1}", processId, now);
                    clientMap[processId] = now;
                }
            }
        }

        /// <summary>
        /// Removes a client from the manager
        /// </summary>
        /// <param name="processId">The process identifier of the client to remove.</param>
        /// <returns>
        /// The received <see langword="bool"/>.
        /// </returns>
        public bool RemoveClient(int processId)
        {
            bool result = false;
            lock (clientMap)
            {
                if (clientMap.ContainsKey(processId))
                {
                    result = clientMap.Remove(processId);
                    tracer.TraceMessage("RemoveClient {0}. Clients #{1}", processId, clientMap.Count);

                    // Raised inside the lock, as FirstClientRegistered is, and only when the last
                    // known client leaves.
                    if (clientMap.Count == 0)
                    {
                        this.OnLastClientRemoved();
                    }
                }
            }

            return result;
        }

        public void RemoveAllClients()
        {
            int numClients;
            lock (clientMap)
            {
                numClients = clientMap.Count;
                // LastClientRemoved is not raised here, whatever the former count was.
                clientMap.Clear();
                tracer.TraceMessage("Removed all clients (#{0})", numClients);
            }
        }

        #endregion

        #region private members

        /// <summary>
        /// Called when [timer].
        /// Checks if any attached client no longer responds. If so it will be removed
        /// from the registered client processes and the event <see cref="LastClientRemoved"/> is raised.
        /// </summary>
        /// <param name="state">The state.</param>
        private void OnTimer(object state)
        {
            // Unlocked fast path; the real check is repeated under the lock.
            if (this.clientMap.Count > 0)
            {
                List<int> removeList;
                lock (clientMap)
                {
                    removeList = new List<int>();
                    // check all registered clients
                    tracer.TraceMessage("Check clients alive");
                    // Items are collected first and removed after the loop, because removing
                    // during enumeration would throw.
                    foreach (KeyValuePair<int, DateTime> pair in clientMap)
                    {
                        // Compares against DateTime.Now, so a change to the system clock can drop
                        // clients early or keep them too long.
                        TimeSpan time = DateTime.Now.Subtract(pair.Value); // overall time
                        tracer.TraceMessage("Client {0}, last keepalive: {1}, remove: {2}", pair.Key, pair.Value, time > keepAliveTimeout);
                        if (time > keepAliveTimeout)
                        {
                            removeList.Add(pair.Key);
                        }
                    }

                    // remove it from the map
                    foreach (int processId in removeList)
                    {
                        clientMap.Remove(processId);
                        tracer.TraceMessage("Remove client {0}. Clients #{1}", processId, clientMap.Count);
                    }
                }

                // Fires on every tick that ends with an empty map, but only if the map held
                // clients when the tick began.
                if (clientMap.Count == 0)
                {
                    this.OnLastClientRemoved();
                }
            }
        }

        /// <summary>
        /// Raises the <see cref="LastClientRemoved"/> event.
        /// </summary>
        private void OnLastClientRemoved()
        {
            // A local copy, so a handler that unsubscribes between the check and the call cannot
            // cause a null call.
            EventHandler<EventArgs> handler = this.LastClientRemoved;
            if (handler != null)
            {
                handler.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raises the <see cref="FirstClientRegistered"/> event.
        /// </summary>
        private void OnFirstClientRegistered()
        {
            EventHandler<EventArgs> handler = this.FirstClientRegistered;
            if (handler != null)
            {
                handler.Invoke(this, EventArgs.Empty);
            }
        }
        #endregion

        #region IDispose

        /// <summary>
        /// Releases unmanaged and (optionally) managed resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><see langword="true"/> to release both managed and unmanaged resources; 
        /// <see langword="false"/> to release only unmanaged resources.</param>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Avoid multiple dispose calls.
                if (disposed)
                {
                    return;
                }
                // Only the timer is released; the client map and the event subscribers stay as
                // they are.
                this.disposed = true;
                if (this.timer != null)
                {
                    this.timer.Dispose();
                }
            }
        }
        #endregion IDispose
    }
}
