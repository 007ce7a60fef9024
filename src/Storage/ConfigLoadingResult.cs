namespace torneTec.Common.MessageHandler.Storage
{
    /// <summary>
    /// The outcome of loading settings from a configuration file.
    /// </summary>
    public sealed class ConfigLoadingResult
    {
        private readonly string configFile;
        private readonly bool loaded;
        private readonly bool allSet;

        public ConfigLoadingResult(string configFile, bool loaded, bool allSet)
        {
            this.configFile = configFile;
            this.loaded = loaded;
            this.allSet = allSet;
        }

        /// <summary>
        /// Gets the configuration file that was read.
        /// </summary>
        public string ConfigFile
        {
            get { return this.configFile; }
        }

        /// <summary>
        /// Gets a value indicating whether the file was there and read.
        /// </summary>
        public bool Loaded
        {
            get { return this.loaded; }
        }

        /// <summary>
        /// Gets a value indicating whether every setting found a value.
        /// </summary>
        public bool AllSet
        {
            get { return this.allSet; }
        }
    }
}
