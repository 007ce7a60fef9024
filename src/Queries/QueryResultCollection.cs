using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace torneTec.Common.MessageHandler.Queries
{
    /// <summary>
    /// The found messages of a query, converted to <typeparamref name="T"/>, and the queries that
    /// failed.
    /// </summary>
    [Serializable]
    public sealed class QueryResultCollection<T> : IEnumerable<T> where T : class
    {
        [NonSerialized]
        private readonly IMessageConverter converter;
        private readonly List<T> items = new List<T>();
        private readonly List<QueryMessage> failedQueries = new List<QueryMessage>();

        public QueryResultCollection(IMessageConverter converter)
        {
            this.converter = converter;
        }

        public QueryResultCollection(IMessageConverter converter, IEnumerable<QueryMessage> queryMessages)
            : this(converter)
        {
            this.Add(queryMessages, null);
        }

        /// <summary>
        /// Gets the number of found messages.
        /// </summary>
        public int Count
        {
            get { return this.items.Count; }
        }

        /// <summary>
        /// Gets the queries that found no message.
        /// </summary>
        public ICollection<QueryMessage> FailedQueries
        {
            get { return this.failedQueries; }
        }

        /// <summary>
        /// Gets a value indicating whether every query found its message.
        /// </summary>
        public bool AllSucceeded
        {
            get { return this.failedQueries.Count == 0; }
        }

        /// <summary>
        /// Converts the found messages, in the given language when there is one, and keeps the
        /// failed queries.
        /// </summary>
        public void Add(IEnumerable<QueryMessage> queryMessages, CultureInfo language)
        {
            foreach (QueryMessage query in queryMessages)
            {
                if (query.QueryResult != QueryResult.Success)
                {
                    this.failedQueries.Add(query);
                }
                else if (language == null)
                {
                    this.items.Add(this.converter.Convert<T>(query.Message));
                }
                else
                {
                    this.items.Add(this.converter.Convert<T>(query.Message, language));
                }
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
