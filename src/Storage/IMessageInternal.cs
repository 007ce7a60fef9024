namespace torneTec.Common.MessageHandler.Storage
{
    /// <summary>
    /// Internal access to a message's parent link.
    /// </summary>
    public interface IMessageInternal
    {
        /// <summary>
        /// Sets the parent message.
        /// </summary>
        void SetParent(IMessage parent);
    }
}
