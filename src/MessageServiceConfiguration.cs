namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Fixed settings of the message service.
    /// </summary>
    public static class MessageServiceConfiguration
    {
        /// <summary>
        /// The weight a reference to a message handed to a client adds to its count.
        /// </summary>
        public const int MessageRefWeight = 50;
    }
}
