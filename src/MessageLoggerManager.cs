using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using System.Threading;

namespace torneTec.Common.MessageHandler
{
	/// <summary>
	/// Manager class for log file handling.
	/// </summary>
    [DebuggerDisplay("Log={DefaultLogFile}; Loggers={loggers}; SystemTest={systemTest}")]
    public class MessageLoggerManager : IDisposable
	{
        //Collection of maps for this process first key is process id, second key is language ID.
        private Dictionary <int, Dictionary<string, List<MessageLogger>>> processLoggers = new Dictionary<int, Dictionary<string, List<MessageLogger>>>();
		/// <summary>
		/// Owns the open LoggerInfo writers; the nested dictionary above only maps process and
		/// language to MessageLogger wrappers.
		/// </summary>
		private LoggerMap loggers = new LoggerMap ();
		private readonly object lockObject = new object ();
		private readonly string defaultLogFile;
        private readonly string defaultEngLogFile;
		private bool systemTest;
		private bool disposed;

        private string logDir;
        /// <summary>
        /// Bytes; the constructors overwrite it with the size given in KB times 1024, for example
        /// 500 KB gives 512000.
        /// </summary>
        private long maxFileSize = 500000;
        private string logFileExtension = ".log";

        private readonly Regex logfilePattern;

		/// <summary>
		/// Initializes a new instance of the <see cref="MessageLoggerManager"/>-class 
		/// with the default log file name and the maximum log file size (500 KB).
		/// </summary>
		[SecurityPermission (SecurityAction.LinkDemand)]
		public MessageLoggerManager () : this(null, 500)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MessageLoggerManager"/>-class 
		/// with the specified <param name="defLogFileFullName">default log file name</param>
		/// and the maximum log file size (500 KB).
		/// </summary>
		[SecurityPermission (SecurityAction.LinkDemand)]
        public MessageLoggerManager(string defLogFileFullName)
            : this(defLogFileFullName, 500)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MessageLoggerManager"/>-class 
		/// with the specified default log file name
		/// and the specified max log file size in KBytes.
		/// </summary>
		/// <param name="defLogFileFullName">Name of the default log file.</param>
        /// <param name="maxLogFileSize">Maximum log file size in KBytes.</param>
        [SecurityPermission(SecurityAction.LinkDemand)]
        public MessageLoggerManager(string defLogFileFullName, int maxLogFileSize)
        {
            defaultLogFile = defLogFileFullName;
            if (defaultLogFile == null)
            {
                defaultLogFile = CreateDefaultLogFullName();
            }

            // Zero or negative sizes fall back to 500 KB instead of rotating on every check.
            if (maxLogFileSize <= 0)
            {
                maxLogFileSize = 500;
            }

            maxFileSize = maxLogFileSize * 1024;

            FileInfo fi = new FileInfo(defaultLogFile);
            if (!fi.Directory.Exists)
            {
                fi.Directory.Create();
            }

            // Ends with a separator so file names can be appended by plain concatenation in
            // Rotate.
            logDir = fi.Directory.FullName + Path.DirectorySeparatorChar;

            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(fi.FullName);
            this.logFileExtension = fi.Extension;
            // For "torneTec.log" the English file is "torneTec_eng.log" in the same folder.
            this.defaultEngLogFile = Path.Combine(fi.Directory.FullName, (fileNameWithoutExt + "_eng" + this.logFileExtension));

            // Matches the base name with an optional "_letters" suffix, e.g. "torneTec.log",
            // "torneTec_eng.log" and "torneTec_old.log", case-insensitively.
            string logFileMatchPattern = string.Concat("^", fileNameWithoutExt, "(_[a-z]*)?\\", this.logFileExtension, "$");
            this.logfilePattern = new Regex(logFileMatchPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);

            string systemTestValue = null;
            try
            {
                // Reading the machine environment can fail without rights; any failure simply
                // means system test mode is off.
                systemTestValue = Environment.GetEnvironmentVariable("TORNETEC_TEST", EnvironmentVariableTarget.Machine);
            }
            catch
            {
                systemTestValue = null;
            }

            this.systemTest = (systemTestValue == "ON");
        }

        /// <summary>
		/// SyncRoot is usable to synchronize resource access.
		/// </summary>
		public object SyncRoot
		{
			get
			{
				return this.lockObject;
			}
		}

		/// <summary>
		/// Returns the full name of the default log file.
		/// </summary>
		public string DefaultLogFile
		{
			get
			{
				return this.defaultLogFile;
			}
		}

        public string DefaultEngLogFile
        {
            get
            {
                return defaultEngLogFile;
            }
        }

		/// <summary>
		/// Resets all message log files.
        /// Locks SyncRoot
		/// </summary>
		public void ClearLogFile ()
		{
			lock (this.lockObject)
			{
				this.loggers.ClearLogFile();
			}
		}

		/// <summary>
		/// Returns the localized string for the severity.
		/// </summary>
		/// <param name="language">The wanted culture.</param>
		/// <param name="severity">The wanted severity.</param>
		/// <returns>Localized string of the severity if found; 
		/// otherwise the string <EM>Severity.ToString()</EM>.</returns>
		/// <exception cref="ArgumentNullException"><PARAM name="severity"/> must not be null.</exception>
		public string GetResourceString (CultureInfo language, Severity severity)
		{
			// In system test mode the four listed severities get fixed marker strings, regardless
			// of language; others still go to the resources.
			if (this.systemTest)
			{
				switch (severity)
				{
					case Severity.Error:
						return "ERROR_SYSTEMTEST";
					case Severity.Severe:
						return "SEVERE ERROR_SYSTEMTEST";
					case Severity.SystemError:
						return "SYSTEM ERROR_SYSTEMTEST";
					case Severity.Warning:
						return "WARNING_SYSTEMTEST";
				}
			}

            return Properties.Resources.ResourceManager.GetString(severity.ToString (), language) ?? severity.ToString ();
		}

		/// <summary>
        /// LogMessage implements log function for Messages to all message logger.
        /// Locks SyncRoot.
		/// </summary>
        /// <param name="message">The message that shall be logged.</param>
		public void LogMessage (IMessage message)
		{
			if (message == null)
			{
				throw new ArgumentNullException ("message");
			}

            int processId = message.Data.ProcessId;

            // The culture is switched per language file below and must be restored in finally, or
            // the calling thread keeps the last one.
            CultureInfo current = Thread.CurrentThread.CurrentCulture;

            try
            {
                // the order of locks are important:
                // Lock (this.lockObject)
                // foreach (MessageLogger messageLogger in this.processLoggers)
                // {
                //   Lock (messageLogger)
                // }
                lock (this.lockObject)
                {
                    // Creates the default and English loggers for an unknown process, so
                    // processLoggers[processId] below never throws a missing key.
                    this.EnsureDefaultLoggerSet(processId, MessageService.EnCulture, true);

                    foreach (KeyValuePair <string,List <MessageLogger>> kv in processLoggers[processId])
                    {
                        Thread.CurrentThread.CurrentCulture = new CultureInfo(kv.Key);

                        foreach (MessageLogger logger in kv.Value)
                        {
                            logger.LogMessage(message, Thread.CurrentThread.CurrentCulture);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Logging failures are swallowed so a broken log file never breaks the caller.
                System.Diagnostics.Debug.WriteLine("Exception in MessageService logging", ex);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = current;
            }
		}

		/// <summary>
		/// LogMessage implements log function for text messages.
        /// An exception has no side effects.
		/// </summary>
        /// <param name="messageText">The message that shall be logged.</param>
		public void LogPlainMessage (string messageText, CultureInfo language, int processId)
		{
			if (messageText == null)
			{
                messageText = Properties.Resources.ResourceNotAvailable;
            }

            try
            {
                if (language == null)
                {
                    MessageLogger en;

                    lock (this.lockObject)
                    {
                        this.EnsureDefaultLoggerSet(processId, MessageService.EnCulture, true);
                        // Index 0 is always the default logger created by EnsureDefaultLoggerSet;
                        // the plain write itself happens outside the manager lock.
                        en = this.processLoggers[processId]["en-US"][0];
                    }
                    
                    if (en != null)
                    {
                        en.LogPlainMessage(messageText);
                    }
                }
                else
                {
                    lock (this.lockObject)
                    {
                        this.EnsureDefaultLoggerSet(processId, language, true);
                        List<MessageLogger> loggerList;
                        // A language that differs from the process's first language and is not
                        // en-US has no entry, so this throws and is swallowed by the catch.
                        loggerList = processLoggers[processId][language.Name];
                        if (loggerList != null)
                        {
                            // Starts at 1, so the default logger at index 0 of this language list
                            // is skipped and only added loggers receive the text.
                            for (int lLoop=1; lLoop<loggerList.Count; lLoop+=1)
                            {
                                MessageLogger logger = loggerList[lLoop];
                                logger.LogPlainMessage(messageText);
                            }
                        }
                    }
                }
			}
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Exception in MessageService logging", ex);
            }
		}

        /// <summary>
        /// LogMessage implements log function for text messages.
        /// An exception has no side effects.
        /// </summary>
        /// <param name="messageText">The message that shall be logged.</param>
        public void LogPlainMessageEx(string messageText, int processId)
        {
            if (messageText == null)
            {
                messageText = Properties.Resources.ResourceNotAvailable;
            }

            try
            {
                lock (this.lockObject)
                {
                    this.EnsureDefaultLoggerSet(processId, MessageService.EnCulture, true);
                    foreach(KeyValuePair<string,List<MessageLogger>> kv in processLoggers[processId])
                    {
                        foreach (MessageLogger logger in kv.Value)
                        {
                            logger.LogPlainMessage(messageText);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Exception in MessageService logging", ex);
            }
        }

        public void WriteProductHeader (string productname, string productDescription, int processId)
        {
            CultureInfo current = Thread.CurrentThread.CurrentCulture;
            try
            {
                // the order of locks are important:
                // lock (this.lockObject)
                // foreach (MessageLogger messageLogger in this.processLoggers)
                // {
                //   Lock (messageLogger)
                // }
                lock (this.lockObject)
                {
                    this.EnsureDefaultLoggerSet(processId, MessageService.EnCulture, true);

                    foreach (KeyValuePair<string,List<MessageLogger>> kv in processLoggers[processId])
                    {
                        Thread.CurrentThread.CurrentCulture = new CultureInfo(kv.Key);

                        foreach (MessageLogger logger in kv.Value)
                        {
                            logger.WriteProductHeader(productname, productDescription, processId);
                        }
                    }
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = current;
            }
        }

        public void WriteProductTerminator (string productname, string productDescription, int processId)
        {
            CultureInfo current = Thread.CurrentThread.CurrentCulture;
            try
            {

                // the order of locks are important:
                // lock (this.lockObject)
                // foreach (MessageLogger messageLogger in this.processLoggers)
                // {
                //   Lock (messageLogger)
                // }
                lock (this.lockObject)
                {
                    // Unlike the header, no default loggers are created here, so an unknown
                    // process gets no terminator.
                    if (processLoggers.ContainsKey(processId))
                    {
                        foreach (KeyValuePair<string, List<MessageLogger>> kv in processLoggers[processId])
                        {
                            Thread.CurrentThread.CurrentCulture = new CultureInfo(kv.Key);

                            foreach (MessageLogger logger in kv.Value)
                            {
                                logger.WriteProductTerminator(productname, productDescription, processId);
                            }
                        }
                    }
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = current;
            }
        }
        public void AddDefaultLogger(int processId, CultureInfo language)
        {
            lock (this.lockObject)
            {
                this.EnsureDefaultLoggerSet(processId, language, false);
            }
        }

        public bool HasProductLogger(int processId)
        {
            bool retVal;
            lock (this.lockObject)
            {
                retVal = processLoggers.ContainsKey(processId);
            }
            return retVal;
        }

        /// <summary>
        /// The language must be the one passed first or en-US, or another added before;
        /// processLoggers[processId] always exists after AddDefaultLogger.
        /// </summary>
        public void AddMessageLogger(int processId, CultureInfo language, FileInfo logFile)
        {
            //A Message logger besides default loggers are added in get profile 
            //so we do not need to worry about setting up default loggers here. 
            //This could change in the future. We could change defaults with 
            //environment variable.
            AddDefaultLogger(processId, language);
            lock (this.lockObject)
            {
                Dictionary<string, List<MessageLogger>> mapForProcess = processLoggers[processId];
                if (!mapForProcess.ContainsKey(language.Name))
                {
                    mapForProcess.Add(language.Name, new List<MessageLogger>());
                }

                // Each added logger opens its own writer on the file; the same file can be added
                // more than once.
                mapForProcess[language.Name].Add(this.CreateLogger (logFile.FullName, processId));
            }
        }

        public void RemoveLoggers(int processId)
        {
            if (this.HasProductLogger(processId))
            {
                lock (this.lockObject)
                {
                    processLoggers.Remove(processId);
                    // Closes the files that no other process uses, as RemoveAllLoggers does.
                    loggers.Remove(processId);
                }
            }
        }

        public void RemoveAllLoggers()
        {
            // Loggers of the current process are kept; all others are dropped from both maps.
            int currentProcessId = Process.GetCurrentProcess().Id;
            List<int> id2Remove = new List<int>();
            lock (this.lockObject)
            {
                foreach (int key in processLoggers.Keys)
                {
                    if (key != currentProcessId)
                    {
                        id2Remove.Add(key);
                        // Removing from loggers while iterating processLoggers.Keys is allowed
                        // because only processLoggers is being enumerated.
                        loggers.Remove(key);
                    }
                }

                foreach (int key in id2Remove)
                {
                    processLoggers.Remove(key);
                }
            }
        }

        /// <summary>
        /// Caller must hold lockObject. Returns true only when the process was already known; the
        /// first language gets the default file, en-US always the English file.
        /// </summary>
        private bool EnsureDefaultLoggerSet(int processId, CultureInfo language, bool logError)
        {
            bool retVal = processLoggers.ContainsKey(processId);

            if (!retVal)
            {
                processLoggers.Add(processId, new Dictionary<string, List<MessageLogger>>());
                processLoggers[processId].Add(language.Name, new List<MessageLogger>());
                // When the first language is en-US, both default loggers land in the same list,
                // the default file at index 0 and the English file at index 1.
                if (language.Name != "en-US")
                {
                    processLoggers[processId].Add("en-US", new List<MessageLogger>());
                }

                processLoggers[processId][language.Name].Add(this.CreateLogger(defaultLogFile, processId));
                processLoggers[processId]["en-US"].Add(this.CreateLogger(defaultEngLogFile, processId));

                if (logError)
                {
                    string timeStr;
                    string text;
                    string plainError;

                    DateTime time = DateTime.Now;
                    timeStr = time.ToString("HH:mm:ss", new CultureInfo("de-DE"));

                    text = string.Format("No logger for process {0} registered. Register default en-US logger", processId);

                    plainError = string.Format(
                                                "{0} {1}:\t{2}\t{3}\t{4},{5}:{6} (0x{7:X},{8})",
                                                "MessageService",
                                                "MessageService",
                                                Severity.Warning,
                                                timeStr,
                                                0,
                                                0,
                                                text,
                                                0,
                                                Thread.CurrentThread.ManagedThreadId);

                    // Recursion stops because the process is now in the map, so the nested call
                    // returns at once.
                    this.LogPlainMessageEx(plainError, processId);

                }
            }
            return retVal;
        }

		/// <summary>
		/// Closes all message log files, renames them and open new ones.
        /// Locks SyncRoot;
		/// </summary>
		public void RotateLoggers ()
		{
			lock (this.lockObject)
			{
                this.loggers.RotateLoggers();
            }
        }

		/// <summary>
		/// Closes all message log files. If the log files are greater than the max log size, 
		/// they will be renamed and new ones are opened.
		/// </summary>
		/// <param name="files">Sequence of log file information.</param>
		private void Rotate (IList<FileInfo> files)
		{
			// Only files above the size limit are moved to "_old"; smaller ones are left as they
			// are.
			foreach (FileInfo info in files)
			{
				if (info.Exists)
				{
					// Refresh updates the cached length, which would otherwise be the value from
					// when the FileInfo was created.
					info.Refresh ();
					if (info.Length > this.maxFileSize)
					{
                        // Any earlier "_old" file is deleted first, so only one generation of old
                        // logs is kept.
                        string oldName = logDir + Path.GetFileNameWithoutExtension(info.Name) + "_old" + info.Extension;
                        try
						{
                            if (File.Exists (oldName))
							{
                                File.Delete (oldName);
							}
						}
						catch (IOException)
						{
						}

						try
						{
                            info.MoveTo (oldName);
						}
						catch (IOException)
						{
						}
					}
				}
			}
		}

		/// <summary>
		/// Releases the allocated resources.
		/// </summary>
		public void Dispose ()
		{
			this.Dispose (true);
			GC.SuppressFinalize (this);
		}

		private void Dispose (bool disposing)
		{
			// Evaluiere die Objektvariable
			if (!this.disposed)
			{
				try
				{
					// Aufruf durch Anwendungscode
					// Ressourcen freigeben, die in verwaltetem Code reserviert sind
					if (disposing)
					{
						this.loggers.Dispose ();
					}
				}
				catch (Exception)
				{
				}
			}
			// Merke, dass dieses Objekt disposed wurde
			this.disposed = true;
		}

		/// <summary>
		/// Sichert die explizite Aufrienung von Dispose.
		/// </summary>
		~MessageLoggerManager ()
		{
			this.Dispose (false);
		}

		/// <summary>
		/// Takes lockObject itself; the lock is re-entrant, so calling this from
		/// EnsureDefaultLoggerSet under the same lock is allowed.
		/// </summary>
		private MessageLogger CreateLogger (string logFile, int processId)
		{
            LoggerInfo info;
			lock (this.lockObject)
			{
				info = this.loggers.Create(logFile, maxFileSize, processId);
			}

           return new MessageLogger(info, this);
		}

        public void RotateLogfiles(bool serviceStartUp)
        {
            try
            {
                if (serviceStartUp)
                {
                    // At service start the files are not open yet, so files on disk are rotated;
                    // otherwise the open writers rotate themselves.
                    string searchPattern = "*" + logFileExtension;
                    string[] candidates = Directory.GetFiles(logDir, searchPattern);

                    List<FileInfo> logfiles = new List<FileInfo>();
                    string oldLogFileName = Path.GetFileNameWithoutExtension(defaultLogFile) + "_old" + new FileInfo(defaultLogFile).Extension;

                    foreach (string file in candidates)
                    {
                        FileInfo info = new FileInfo(file);
                        Match match = logfilePattern.Match(info.Name);
                        // The existing "_old" file matches the pattern too and is excluded so it
                        // is not rotated onto itself.
                        if (match.Success && match.Value != oldLogFileName)
                        {
                            logfiles.Add(info);
                        }
                    }

                    this.Rotate(logfiles);
                }
                else
                {
                    this.RotateLoggers();
                }
            }
            catch (IOException)
            {
            }
        }
        public static string CreateDefaultLogFullName()
        {
            string logFolderName = MessageServiceRemoteSettings.DefaultLogFilePath;

            if (!Directory.Exists(logFolderName))
            {
                Directory.CreateDirectory(logFolderName);
            }

            return Path.Combine(logFolderName, "torneTec.log");
        }
	}
}
