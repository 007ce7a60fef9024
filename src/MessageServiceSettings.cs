namespace torneTec.Common.MessageHandler
{
  /// <summary>
  /// Helper to load settings, from *.config file.
  /// </summary>
    internal class MessageServiceSettings
    {
        /// <summary>
        /// Flag if debug is enabled (not persistent).
        /// </summary>
        [Storage.ConfigElement()]
        public bool Debug = false;

        /// <summary>
        /// The old MessageParser specifies a maximum size of the message server file.
        /// This member is used to inform the clients about this condition. Has no real relevance.
        /// </summary>
        [Storage.ConfigElement()]
        public int MaxLogFileSize = 500; // KB
    }
}
