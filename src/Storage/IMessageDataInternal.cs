namespace torneTec.Common.MessageHandler.Storage
{
    /// <summary>
    /// Message data whose stack id the message factory assigns.
    /// </summary>
    public interface IMessageDataInternal : IMessageData
    {
        /// <summary>
        /// Sets the stack id.
        /// </summary>
        void SetStackId(int stackId);
    }
}
