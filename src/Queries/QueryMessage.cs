using System;

namespace torneTec.Common.MessageHandler.Queries
{
    /// <summary>
    /// The outcome of looking up one message: the message found, or null, with the id asked for.
    /// </summary>
    [Serializable]
    public sealed class QueryMessage
    {
        private readonly IMessage message;
        private readonly Guid id;
        private readonly QueryResult queryResult;

        public QueryMessage(IMessage message, Guid id, QueryResult queryResult)
        {
            this.message = message;
            this.id = id;
            this.queryResult = queryResult;
        }

        public IMessage Message
        {
            get { return this.message; }
        }

        public Guid Id
        {
            get { return this.id; }
        }

        public QueryResult QueryResult
        {
            get { return this.queryResult; }
        }
    }
}
