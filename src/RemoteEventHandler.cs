using System;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Implements an event handler for MarshalByRef types.
    /// Wraps the Event member to make it callable
    /// from remote objects.
    /// 
    /// NOTE: Do not use this class in a multithreaded environment
    /// without external synchronization, because an inner
    /// is not locked.
    /// </summary>
    /// <typeparam name="TEventArgs">Contains the data for the event.</typeparam>
    [Serializable]
    public class RemoteEventHandler<TEventArgs> where TEventArgs : EventArgs
    {
        private EventHandler<TEventArgs> eventHandler;
        private readonly object eventLock = new object();

        private delegate void EndInvokeDelegate(IAsyncResult result);

        public event EventHandler<TEventArgs> Event
        {
            add
            {
                lock (this.eventLock)
                {
                    this.eventHandler += value;
                }
            }

            remove
            {
                lock (this.eventLock)
                {
                    this.eventHandler -= value;
                }
            }
        }

        /// <summary>
        /// Fires the event if != null.
        /// </summary>
        /// <param name="sender">Who sends this event.</param>
        /// <param name="e">Event args.</param>
        public void Fire(object sender, TEventArgs e)
        {
            // Copied once so a handler removed during Fire cannot make the reference null between
            // the check and the use.
            EventHandler<TEventArgs> localHandler = this.eventHandler;

            if (localHandler != null)
            {
                Delegate[] delegates = localHandler.GetInvocationList();

                foreach (Delegate del in delegates)
                {
                    EventHandler<TEventArgs> d = del as EventHandler<TEventArgs>;
                    if (d != null)
                    {
                        // Each handler runs asynchronously on its own so one slow or failing
                        // remote handler does not block the others or the caller.
                        d.BeginInvoke(sender, e, AsyncCallCompleted, new EndInvokeDelegate(d.EndInvoke));
                    }
                }
            }
        }

        /// <summary>
        /// EndInvoke must be called to finish each BeginInvoke; the exception it rethrows from a
        /// failed handler is dropped here.
        /// </summary>
        private static void AsyncCallCompleted(IAsyncResult asyncResult)
        {
            EndInvokeDelegate del = asyncResult.AsyncState as EndInvokeDelegate;

            if (del != null)
            {
                try
                {
                    del(asyncResult);
                }
                catch (Exception)
                {
                    // according to microsofts guidelines this exception should be handled here
                }
            }
        }

        /// <summary>
        /// Returns whether at least one handler is attached to the event.
        /// </summary>
        public bool NotNull
        {
            get
            {
                return this.eventHandler != null;
            }
        }
    }
}
