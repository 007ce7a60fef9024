/*
 * Turns an IMessage into one of its transfer forms, chosen by the requested type T: data info or
 * proxy info without a language, or localized message info with one. Any other target type throws
 * NotSupportedException.
 */
namespace torneTec.Common.MessageHandler
{
    using System;
    using System.Globalization;
    using torneTec.Common.MessageHandler.Storage;

    /// <summary>
    /// Conversion functions for different message types
    /// </summary>
    public sealed class MessageConverter : IMessageConverter
    {
        #region ctor

        public MessageConverter()
            : this(false)
        { }

        public MessageConverter(bool inProcess)
        {
            this.inProc = inProcess;
        }
        #endregion ctor

        #region Attributes

        private bool inProc;

        #endregion Attributes

        #region IMessageConverter Members

        /// <summary>
        /// The check passes when T is IMessageDataInfo or a type it inherits, so
        /// Convert&lt;object&gt; also takes this branch; the cast uses as, giving null if the built
        /// object is not a T.
        /// </summary>
        public T Convert<T>(IMessage message) where T : class
        {
            if (typeof(T).IsAssignableFrom(typeof(IMessageDataInfo)))
            {
                return MessageDTOAssembler.CreateMessageDataInfo(message) as T;
            }
            else if (typeof(T).IsAssignableFrom(typeof(IProxyMessageInfo)))
            {
                return ProxyMessageInfoFactory.Create(message) as T;
            }
            throw new NotSupportedException(String.Format("Conversion to type {0} not supported", typeof(T)));
        }

        public T Convert<T>(IMessage message, CultureInfo language) where T : class
        {
            if (typeof(T).IsAssignableFrom(typeof(IMessageInfo)))
            {
                // When built for in-process use, no localized info is created and null is
                // returned.
                if (!this.inProc)
                {
                    return MessageDTOAssembler.CreateMessageInfo(message, language) as T;
                }
                return null;
            }
            else
            {
                throw new NotSupportedException(String.Format("Conversion to type {0} not supported", typeof(T)));
            }
        }
        #endregion IMessageConverter Members
    }
}
