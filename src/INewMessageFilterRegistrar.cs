/*
 * Contract for registering filter rules, each paired with a callback that receives batches of
 * IMessageInfo for new messages. Registering returns an int filter id, and filters can be nested
 * under a parent filter id.
 */
using System;
using System.Collections.Generic;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Registers filters and callbacks that receive new messages.
    /// </summary>
    public interface INewMessageFilterRegistrar
    {
        int Register(IFilterRule filterRule, Action<IEnumerable<IMessageInfo>> callback);

        int Register(int parentFilterId, IFilterRule filterRule, Action<IEnumerable<IMessageInfo>> callback);

        void UnregisterFilter(int parentFilterId, int filterId);

        void UnregisterFilter(int filterId);

        void UnregisterCallback(int filterId, Action<IEnumerable<IMessageInfo>> callback);

        void UnregisterAllFilters();
    }
}
