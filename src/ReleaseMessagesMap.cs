/*
 * Collects pending reference releases for messages and applies them to a message container on a
 * timer. Add merges the release counts per message info under syncRoot. Each timer tick swaps the
 * whole map for an empty one and then works through the old map under the container's lock.
 * Messages whose remaining reference count drops to zero are removed. Lookups that time out are
 * added back for the next tick, and any other lookup result is dropped.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using torneTec.Common.MessageHandler.Storage;
using torneTec.Common.MessageHandler.Queries;

namespace torneTec.Common.MessageHandler
{
    public sealed class ReleaseMessagesMap : IDisposable
    {

        /// <summary>
        /// Key enthält id und process, Value ist Anzahl der Releases
        /// </summary>
        private Dictionary<IProxyMessageInfo, int> map = new Dictionary<IProxyMessageInfo, int>();

        private readonly object syncRoot = new object();

        private IMessageContainer msgContainer;

        /// <summary>
        /// Legt Timer an, der alle intervall Millisekunden abläuft, die intervall vorher als Parameter bergeben werden.
        /// </summary>
        /// <param name="msgContainer"></param>
        /// <param name="intervall"></param>
        public ReleaseMessagesMap(IMessageContainer msgContainer, TimeSpan intervall)
        {
            this.msgContainer = msgContainer;
            // A due time of zero makes the first tick run right away; after that it runs every
            // intervall.
            timer = new Timer(new TimerCallback(OnTimer), null, TimeSpan.Zero, intervall);
        }

        public int Count
        {
            get
            {
                return map.Count;
            }
        }

        public void Clear()
        {
            lock (syncRoot)
            {
                map.Clear();
            }
        }

        /// <summary>
        /// Key enthält Message, Value ist Anzahl der Releases
        /// </summary>
        /// <param name="messages"></param>
        public void Add(IEnumerable<KeyValuePair<IProxyMessageInfo, int>> messages)
        {
            lock(syncRoot)
            {
                foreach (KeyValuePair<IProxyMessageInfo, int> kv in messages)
                {
                    if (map.ContainsKey(kv.Key))
                    {
                        // Counts for the same key add up. For example, 3 pending plus 2 more gives
                        // 5, which is released in a single call.
                        map[kv.Key] = map[kv.Key] + kv.Value;
                    }
                    else
                    {
                        map[kv.Key] = kv.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Beim Timerereignis lösche die abgelaufenen Messages
        /// </summary>
        /// <param name="state"></param>
        private void OnTimer(object state)
        {
            Dictionary<IProxyMessageInfo, int> unprocessedMap = null;

            if (map.Count > 0)
            {
                lock (syncRoot)
                {
                    // Swapping the reference lets Add keep filling a fresh map while the old one
                    // is processed outside syncRoot.
                    unprocessedMap = map;
                    map = new Dictionary<IProxyMessageInfo, int>();
                }
            }

            if (unprocessedMap != null)
            {
                List<KeyValuePair<IProxyMessageInfo, int>> moveToNextCycle = null;

                // The container's lock is held for the whole batch, so removals and lookups do not
                // interleave with other users of the container.
                lock (msgContainer.SyncRoot)
                {
                    foreach (KeyValuePair<IProxyMessageInfo, int> kv in unprocessedMap)
                    {
                        QueryMessage queryMessage = msgContainer.GetMessage(kv.Key);
                        if (queryMessage.QueryResult == QueryResult.MessageFound)
                        {
                            IMessageRefCount message = queryMessage.Message as IMessageRefCount;
                            // The whole accumulated count is released at once. A remaining count
                            // of zero or below removes the message by its id.
                            int restCount = message.ReleaseRefWeight(kv.Value);
                            if (restCount <= 0)
                            {
                                msgContainer.Remove(kv.Key.Id);
                            }
                        }
                        else if (queryMessage.QueryResult == QueryResult.MessageQueryTimeout)
                        {
                            // A timed-out lookup keeps its full count and is retried on the next
                            // tick. The list is created only when the first timeout happens.
                            if (moveToNextCycle == null)
                            {
                                moveToNextCycle = new List<KeyValuePair<IProxyMessageInfo, int>>();
                            }
                            moveToNextCycle.Add(kv);
                        }
                    }
                }

                if (moveToNextCycle != null)
                {
                    lock (syncRoot)
                    {
                        // Add takes syncRoot again, which works because a C# lock can be
                        // re-entered by the thread that holds it.
                        Add(moveToNextCycle);
                    }
                }
            }
        }

        public void ForceProcess()
        {
            // Runs one processing pass on the calling thread. It may overlap with a timer tick.
            OnTimer(null);
        }

        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A second Dispose call returns at once, so the timer is disposed only once.
                if (disposed)
                {
                    return;
                }

                disposed = true;
                if (timer != null)
                {
                    try
                    {
                        timer.Dispose();    //-V3042 (remove '.Dispose()' call or replace with an appropriate method)
                    }
                    catch
                    {
                        timer = null;
                    }
                }
            }
        }


        private Timer timer;
    }
}
