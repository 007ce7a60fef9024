using System;
using torneTec.Common.MessageHandler.Storage;
using System.IO;
using System.Globalization;

namespace torneTec.Common.MessageHandler
{
  /// <summary>
    /// Remote settings for the <see cref="IMessageService"/> instance.
  /// </summary>
    public sealed class MessageServiceRemoteSettings
    {

        #region Private Fields

        /// <summary>
        /// Defaults stay in effect for any value the configuration does not set.
        /// </summary>
        private TimeSpan serverQueryTimeout = TimeSpan.FromSeconds(30);
        private TimeSpan keepAliveTimeout = TimeSpan.FromMinutes(3);
        private TimeSpan checkAliveTimeout = TimeSpan.FromMinutes(15);
        private TimeSpan releaseTimerInterval = TimeSpan.FromSeconds(5);
        private bool debug;
        private string logFilePath;
        private string newDefaultLogFile = "default";
        private Version compatibleLoggerVersion = new Version(3, 0, 0, 40);
        private ConfigLoadingResult loadingResult;
        #endregion
       
        #region Ctors

      /// <summary>
        /// Initializes a new instance of the <see cref="MessageServiceRemoteSettings"/> class.
      /// </summary>
        public MessageServiceRemoteSettings()
        {
            // Configuration is read once on construction with the en-US culture, so numbers and
            // time spans in the config file use invariant-style formatting whatever the machine
            // locale. The outcome is kept in ConfigLoaded.
            this.loadingResult = ConfigLoader.LoadAppConfig(this, new CultureInfo("en-US"));            
        }
        #endregion

        #region Properties
        /// <summary>
        /// The timeout for server querys in seconds. Default timeout is 30 seconds.
        /// </summary>
        [ConfigElement()]
        public TimeSpan ServerQueryTimeout
        {
            get { return this.serverQueryTimeout; }
            internal set { this.serverQueryTimeout = value; }
        }

        /// <summary>
        /// Keep alive timeout in seconds. Default timeout is 3 minutes.
        /// If there is no communication with the client for this timeframe, the client will be removed.
        /// </summary>
        [ConfigElement()]
        public TimeSpan KeepAliveTimeout
        {
            get { return this.keepAliveTimeout; }
            internal set { this.keepAliveTimeout = value; }
        }

        /// <summary>
        /// Check alive timeout in seconds. Default timeout is 15 minutes.
        /// </summary>
        [ConfigElement()]
        public TimeSpan CheckAliveTimeout
        {
            get { return this.checkAliveTimeout; }
            internal set { this.checkAliveTimeout = value; }
        }

        /// <summary>
        /// Release timer interval in seconds. Default interval is 5 seconds.
        /// </summary>
        [ConfigElement()]
        public TimeSpan ReleaseTimerInterval
        {
            get { return this.releaseTimerInterval; }
            internal set { this.releaseTimerInterval = value; }
        }

        /// <summary>
        /// Flag for activation / deactivation of debug information.
        /// </summary>
        [ConfigElement()]
        public bool Debug
        {
            get { return this.debug; }
            internal set { this.debug = value; }
        }

        /// <summary>
        /// New log access
        /// A log file for the new default log can be configured, e.g. "EventLog\:SomeLog". -> Log to the Windows Application log
        /// Default path is "%CommonApplicationData%/torneTec/MessageHandler/default.log"
        /// </summary>
        [ConfigElement()]
        public string NewDefaultLogFile
        {
            get { return newDefaultLogFile; }
            internal set { this.newDefaultLogFile = value; }
        }

        /// <summary>
        /// All messageservice before this version does not support the new log access. Therefore the service will by default disallow such loggers to connect.
        /// This property allows to increase the minimum version to allow connection of 'old' clients.
        /// </summary>
        [ConfigElement()]
        public Version CompatibleLoggerVersion
        {
            get { return compatibleLoggerVersion; }
            internal set { this.compatibleLoggerVersion = value; }
        }


        /// <summary>
        /// File path for all lab messages. Use the property <see cref="DefaultLogFilePath"/> 
        /// to access the default file path.
        /// </summary>
        [ConfigElement()]
        public string LogFilePath
        {
            get 
            {
                // Built lazily on first read when the configuration gave no path. The directory is
                // created then, so reading this property can touch the file system.
                if ( null == this.logFilePath )
                {
                    this.logFilePath = DefaultLogFilePath;
                    if ( !Directory.Exists(this.logFilePath) ) Directory.CreateDirectory(this.logFilePath);
                }
                return this.logFilePath; 
            }
            internal set { this.logFilePath = value; }
        }
        #endregion

        #region Implementations
        /// <summary>
        /// Creates a new object that overrides the Object.ToString() method.
        /// </summary>
        /// <returns>A new ToString-Based creation.</returns>
        public override string ToString()
        {
            // Reads the field, not LogFilePath, so ToString shows an empty path before the first
            // read and does not create a directory.
            return string.Format("RemoteSettings: ServerQueryTimeout={0}; KeepAliveTimeout={1}; CheckAliveTimeout={2}; ReleaseTimerInterval='{3}'; LogFilePath='{4}'; NewDefaultLogFile='{5}'; CompatibleLoggerVersion='{6}'",
            this.serverQueryTimeout, this.keepAliveTimeout, this.checkAliveTimeout, this.releaseTimerInterval, this.logFilePath, this.newDefaultLogFile, this.compatibleLoggerVersion);
        }
        #endregion

        #region static
        /// <summary>
        /// Default log file path
        /// </summary>
        public static string DefaultLogFilePath
        {
            get { 
                string custom = null;

                try
                {
#pragma warning disable
                    // A machine-level environment variable takes precedence over the default
                    // folder. Failing to read it, for example from missing rights, is ignored and
                    // the default is used.
                    custom = Environment.GetEnvironmentVariable(
                       "TORNETEC_CONFIG", EnvironmentVariableTarget.Machine);
#pragma warning restore
                }
                catch
                {
                }  

                if (custom == null) 
                {       
                    // Gives <CommonApplicationData>\torneTec\MessageHandler.
                    custom = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        @"torneTec\MessageHandler");
                }

                return custom;
            }
        }
        #endregion

        /// <summary>
        /// Access to config loading result.
        /// </summary>
        public ConfigLoadingResult ConfigLoaded
        {
            get { return this.loadingResult; }
        }
    }
}
