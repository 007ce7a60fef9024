/*
 * Builds handles that carry a message's id and data timestamp, plus the message itself for
 * in-process use. The list overload applies the single-message overload to each message in order.
 */
using System.Collections.Generic;

namespace torneTec.Common.MessageHandler.Storage
{
    /// <summary>
    /// Creates handles on messages.
    /// </summary>
    public static class ProxyMessageInfoFactory
    {
        public static IProxyMessageInfo Create(IMessage message)
        {
            var proxy = new ProxyMessageInfo(message.Id, message.Data.TimeStamp);
            // Message has only an internal setter, so only code in this assembly can attach the
            // message.
            proxy.Message = message;
            return proxy;
        }

        public static IEnumerable<IProxyMessageInfo> Create(IEnumerable<IMessage> messages)
        {
            var proxies = new List<IProxyMessageInfo>();
            foreach (IMessage message in messages)
            {
                proxies.Add(Create(message));
            }
            return proxies;
        }
    }
}
