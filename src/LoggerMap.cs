/*
 * Keeps one LoggerInfo per log-file path, together with the set of process ids using that path, so
 * several processes share one logger. Create registers a process against a path and builds the
 * LoggerInfo on first use. Remove(int) drops a process from every path and disposes each logger
 * left with no processes. RotateLoggers and ClearLogFile act on every stored logger. Dispose
 * disposes all writers and empties the map.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace torneTec.Common.MessageHandler
{
    [DebuggerDisplay("Logger={CountLoggers}; Processes={CountProcesses}")]
    public sealed class LoggerMap : IDisposable
    {
        // accsessor for logger 
        public LoggerInfo this[string item]
        {
            get 
            {
              // Throws KeyNotFoundException for an unregistered path, so check Contains first.
              return this.loggers[item].Key;
            }
        }

        // look up LoggerInfo if log-path already exist assign processId to remove it in case of error.

        public LoggerInfo Create(string logFile, Int64 maxFileSize, int processId)
        {
            LoggerInfo loggerInfo;

            if (!this.loggers.ContainsKey(logFile))
            {
                // The dictionary serves as a set and every value is true, so registering the same
                // process twice on one path stores it once.
                Dictionary<int, bool> processIds = new Dictionary<int, bool>();
                processIds[processId] = true;
                // Each new path gets its own fresh object handed to its LoggerInfo.
                loggerInfo = new LoggerInfo(logFile, maxFileSize, new object());
                this.loggers.Add(logFile, new KeyValuePair<LoggerInfo, Dictionary<int, bool>>(loggerInfo , processIds));
            }
            else
            {
                // For a known path the maxFileSize argument is ignored and the existing LoggerInfo
                // is returned unchanged.
                loggerInfo = this.loggers[logFile].Key;
                this.loggers[logFile].Value[processId] = true;
            }
            return loggerInfo;
        }

        public void Remove(string logFile)
        {
            if (this.loggers.ContainsKey(logFile))
            {
                // Disposes the writer even if other processes are still registered on this path.
                this.loggers[logFile].Key.Writer.Dispose();
                this.loggers.Remove(logFile);
            }
        }

        public void Remove(int processId)
        {
            // Paths are collected first because removing entries from a Dictionary while
            // enumerating it throws InvalidOperationException.
            var removeLogger = new List<string>();

            foreach (KeyValuePair<string, KeyValuePair<LoggerInfo, Dictionary<int, bool>>> kvp in this.loggers)
            {
                
                var processIds = kvp.Value.Value;
                if (processIds.ContainsKey(processId))
                {
                    processIds.Remove(processId);
                    // Example: path A holds processes {1, 2}; Remove(1) leaves {2} and keeps A,
                    // then Remove(2) empties the set and A's writer is disposed.
                    if (processIds.Count == 0)
                    {
                        removeLogger.Add(kvp.Key);
                    }
                }
            }

            foreach (string logFile in removeLogger)
            {
                this.Remove(logFile);
            }
        }

        public bool Contains(string logFile)
        {
            return this.loggers.ContainsKey(logFile);
        }

        // Call this if log-files rotation needed
        public void RotateLoggers()
        {
            
            foreach (KeyValuePair<LoggerInfo, Dictionary<int, bool>> kvp in this.loggers.Values)
            {
                if (kvp.Key.NeedRotation)
                {
                    kvp.Key.Rotate();
                }
            }
        }

        /// <summary>
        /// Gets the number of logger.
        /// </summary>
        public int CountLoggers
        {
            get 
            { 
                return this.loggers.Count; 
            }
        }

        /// <summary>
        /// Getting the number of processes.
        /// </summary>
        public int CountProcesses
        {
            get 
            { 
                // Counts registrations, not distinct processes: a process registered on two paths
                // is counted twice.
                int processCount = 0;

                foreach (KeyValuePair<LoggerInfo, Dictionary<int, bool>> kvp in this.loggers.Values)
                {
                    processCount += kvp.Value.Count;
                }
                return processCount;
            }
        }

        #region IDisposable Members

        // logger-path , Logger info
        private Dictionary<string, KeyValuePair<LoggerInfo, Dictionary<int, bool>>> loggers = new Dictionary<string, KeyValuePair<LoggerInfo, Dictionary<int, bool>>>();
        private bool isDisposed = false;

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            lock (this)
            {
                // A second Dispose call returns here and does nothing.
                if (this.isDisposed)
                {
                    // to dispose it only once
                    return;
                }

                if (disposing)
                {
                    try
                    {
                        foreach (KeyValuePair<LoggerInfo, Dictionary<int, bool>> kvp in this.loggers.Values)
                        {
                            // If any writer's Dispose throws, the empty catch hides it, the
                            // remaining writers and the Clear are skipped, and isDisposed is still
                            // set.
                            kvp.Key.Writer.Dispose();
                            kvp.Key.Writer = null;
                        }

                        // clean relevant containers:
                        this.loggers.Clear();
                    }

// ReSharper disable EmptyGeneralCatchClause
                    catch (Exception) 
// ReSharper restore EmptyGeneralCatchClause
                    {
                    }
                }

                this.isDisposed = true;
            }
        }

        /// <summary>
        /// Clears the log file.
        /// </summary>
        public void ClearLogFile()
        {
            // Passes the clear on to every registered logger, whatever processes use it.
            foreach (KeyValuePair<LoggerInfo, Dictionary<int, bool>> kvp in this.loggers.Values)
            {
                kvp.Key.ClearLogFile();
            }
        }
        #endregion
    }
}
