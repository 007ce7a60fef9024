/*
 * Writes entries to one log file through a shared LoggerInfo, holding the LoggerInfo's lock object
 * for every write. Each call writes its lines and then flushes, so entries reach the file at once.
 * The first entry after midnight is preceded by a date line. A product header resets that date, so
 * the next date line appears only on a later day. MessageLoggerManager creates these loggers and
 * passes itself in so that severities can be localized.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Security.Permissions;

// Implementation of the message logging support.
namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// LogMessage implements IMessageLogger.LogMessage member.
    /// </summary>
    [DebuggerDisplay ("LastLogging={lastDate}")]
    public sealed class MessageLogger : IMessageLogger
	{
		private LoggerInfo loggerInfo;
		private MessageLoggerManager manager;
        /// <summary>
        /// Holds the day of the last entry. It starts at construction time, so no date line is
        /// written on the first day.
        /// </summary>
        private DateTime lastDate = DateTime.Now;

        /// <summary>
        /// Lines of 70 characters that frame the product header and terminator blocks.
        /// </summary>
        internal static string HeaderLine = new string ('=', 70);
        internal static string TerminatorLine = new string ('#', 70);

        /// <summary>
        /// Entry times always use this culture's HH:mm:ss form, whatever the thread culture is.
        /// </summary>
        internal static CultureInfo timeFormat = new CultureInfo ("de-DE");

        /// <summary>
        /// MessageLogger ensures that messages are logged in thread safe manner.
        /// </summary>
        public MessageLogger (LoggerInfo loggerInfo, MessageLoggerManager manager)
		{
			this.loggerInfo = loggerInfo;
			this.manager = manager;
		}

		/// <summary>
		/// LogMessage implements log function for Message class.
        /// Locks LoggerInfo.
		/// </summary>
		/// <param name="message">The message that shall be logged.</param>
		/// <param name="language">The language in which the message shall be logged.</param>
		public void LogMessage (IMessage message, CultureInfo language)
		{
			if (message == null)
			{
				throw new ArgumentNullException ("message");
			}

			if (language == null)
			{
				throw new ArgumentNullException ("language");
			}

			string messageText;

			// the order of locks are important:
			// Lock (this.loggerInfo.LockObject)
			lock (loggerInfo.LockObject)
			{
				// MessageLoggerManager.LogMessage calls this while holding its own lock, so the
				// LoggerInfo lock is always taken second. The text is built inside the lock for
				// the language of this logger.
				messageText = message.GetMessageText (language);

				// check if date has changed
				DateTime currentTime = DateTime.Now;
				// Only a later calendar day counts, so an earlier system clock time writes no date
				// line. The date line uses the writer's format provider.
				if (currentTime.Date > lastDate.Date)
				{
					lastDate = DateTime.Now;
					loggerInfo.Writer.WriteLine ("{0:d}", lastDate);
				}

				// Example: with main module 3, sub module 7, code 255 and thread 12, the tail of
				// the entry reads "3,7:text (0xFF,12)".
				IMessageData data = message.Data;
				UniqueMessageId uid = data.MessageCode.UniqueMessageId;

				// write message text and additional information
				loggerInfo.Writer.WriteLine (
                                             "{0} {1}:\t{2}\t{3}\t{4},{5}:{6} (0x{7:X},{8})",
                                             data.ProductName,
                                             data.ModuleName,
											 GetResourceString(language, data.MessageCode.Severity),
                                             data.TimeStamp.ToString ("HH:mm:ss", timeFormat),
                                             uid.MainModuleNumber,
                                             uid.SubModuleNumber,
                                             messageText,
                                             uid.MessageCode,
                                             data.ThreadId);
				// Flushing after every entry keeps the file current even if the writer is never
				// closed.
				loggerInfo.Writer.Flush();
			}
		}

		/// <summary>
        /// LogMessage implements log function for string messages.
		/// </summary>
        /// <param name="messageText">The message that shall be logged.</param>
		public void LogPlainMessage (string messageText)
		{
			// Plain text is written as given, with no product, severity or time columns; only the
			// date line check is shared with LogMessage.
			lock (loggerInfo.LockObject)
			{
				if (DateTime.Now.Date > lastDate.Date)
				{
					lastDate = DateTime.Now;
					loggerInfo.Writer.WriteLine ("{0:d}", lastDate);
				}

				loggerInfo.Writer.WriteLine (messageText);
				loggerInfo.Writer.Flush();
			}
		}

		/// <summary>
		/// Without a manager, the severity's enum name is written instead of a localized one.
		/// </summary>
		private string GetResourceString (CultureInfo language, Severity severity)
		{
			if (manager != null)
			{
				return manager.GetResourceString (language, severity);
			}

			return severity.ToString ();
		}

        public void WriteProductHeader (string productname, string productDescription, int processId)
        {
            lock (loggerInfo.LockObject)
            {
                // Resetting lastDate here makes the header's full timestamp serve as the date line
                // for the current day.
                lastDate = DateTime.Now;
                loggerInfo.Writer.WriteLine (HeaderLine);
                loggerInfo.Writer.WriteLine (productname);
                loggerInfo.Writer.WriteLine (productDescription);
                loggerInfo.Writer.WriteLine (string.Format(MessageService.EnCulture, "{0:yyyy/MM/dd HH:mm:ss}", lastDate));
                loggerInfo.Writer.WriteLine ("({0})", processId);
                loggerInfo.Writer.WriteLine (HeaderLine);
                loggerInfo.Writer.Flush();
            }
        }

        public void WriteProductTerminator (string productname, string productDescription, int processId)
        {
            lock (loggerInfo.LockObject)
            {
                // Unlike the header, the terminator leaves lastDate unchanged.
                loggerInfo.Writer.WriteLine (TerminatorLine);
                loggerInfo.Writer.WriteLine (productname);
                loggerInfo.Writer.WriteLine (productDescription);
                loggerInfo.Writer.WriteLine (string.Format(MessageService.EnCulture, "{0:yyyy/MM/dd HH:mm:ss}", DateTime.Now));
                loggerInfo.Writer.WriteLine ("({0})", processId);
                loggerInfo.Writer.WriteLine (TerminatorLine);
                loggerInfo.Writer.Flush();
            }
        }

	}
}
