using System;
using torneTec.Common.MessageHandler.Queries;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// What a query of the service gives back: its result code and the object found.
    /// </summary>
    [Serializable]
    public sealed class ServiceQueryResult
    {
        private readonly QueryResult queryResult;
        private readonly object result;

        public ServiceQueryResult(QueryResult queryResult, object result)
        {
            this.queryResult = queryResult;
            this.result = result;
        }

        public QueryResult QueryResult
        {
            get { return this.queryResult; }
        }

        public object Result
        {
            get { return this.result; }
        }
    }
}
