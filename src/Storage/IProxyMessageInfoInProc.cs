namespace torneTec.Common.MessageHandler.Storage
{
    /// <summary>
    /// A handle on a message that also holds the message when it is used in process.
    /// </summary>
    public interface IProxyMessageInfoInProc : IProxyMessageInfo
    {
        /// <summary>
        /// Gets the message; null when the handle came from another process.
        /// </summary>
        IMessage Message { get; }
    }
}
