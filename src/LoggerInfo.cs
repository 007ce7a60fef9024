using System;
using System.Diagnostics;
using System.IO;
using System.Security.Permissions;

namespace torneTec.Common.MessageHandler
{
	/// <summary>
	/// Stores the file info and the StreamWriter object of a message log file.
	/// </summary>
    [DebuggerDisplay("File={file.FullName}")]
    public sealed class LoggerInfo
	{
		private StreamWriter writer;
		private object lockObject;
		private FileInfo file;
		private long maxFileSize;

		/// <summary>
		/// Initializes a new instance of the <see cref="LoggerInfo"/>-class 
		/// with the specified file name.
		/// </summary>
		/// <param name="fileName">The log file name.</param>
		/// <param name="maxFileSize">Maximum message log file size in Byte.</param>
		/// <param name="syncObject">The object used to lock the log file access.</param>
		public LoggerInfo (string fileName, long maxFileSize, object syncObject)
		{
			this.file = new FileInfo (fileName);
			// The writer appends, so a restart continues the existing file instead of truncating
			// it.
			this.Writer = this.file.AppendText ();
			this.LockObject = syncObject;
			this.maxFileSize = maxFileSize;
		}

        /// <summary>
        /// Enthält den StreamWriter-Objekt zum schreiben der Log-Einträge
        /// </summary>
		public StreamWriter Writer
		{
			get
			{
				return this.writer;
			}

			set
			{
				this.writer = value;
			}
		}

        /// <summary>
        /// Objekt zum Sperren des Zugriffs auf die Log-Datei
        /// </summary>
		public object LockObject
		{
			get
			{
				return this.lockObject;
			}

			set
			{
				this.lockObject = value;
			}
		}

        /// <summary>
        /// Max. Größe einer Message Log Datei
        /// </summary>
        public long MaxFileSize
        {
            get 
            {
                return this.maxFileSize;
            }
        }

		/// <summary>
		/// Determines if rotation is necessary based on file size limit.
		/// </summary>
		public bool NeedRotation
		{
			get
			{
				if (this.file.Exists)
				{
					this.file.Refresh ();
					return this.file.Length > this.MaxFileSize;
				}

				return false;
			}
		}

		/// <summary>
		/// Closes the log file, renames it, and opens a new log file.
		/// </summary>
		public void ClearLogFile ()
		{
            this.Rotate();
        }

        public void Rotate()
        {
            string path, fileName, fileExt;
            string newFileName;
            string oldFileName;

            // The same lock as MessageLogger uses, so no message is written while the writer is
            // closed and reopened.
            lock(this.lockObject)
            {
                path = Path.GetDirectoryName (this.file.FullName);
                fileName = Path.GetFileNameWithoutExtension (this.file.FullName);
                fileExt = Path.GetExtension (this.file.FullName);

                newFileName = path + Path.DirectorySeparatorChar + fileName + "_old" + fileExt;

                try
                {
                    if (File.Exists (newFileName))
                    {
                        File.Delete (newFileName);
                    }
                }
                catch (IOException)
                {
                }

                if (this.file.Exists)
                {
                    // The writer must be closed before the move, since the open handle blocks
                    // renaming the file.
                    this.Writer.Dispose();
                    this.Writer = null;
                    oldFileName = this.file.FullName;

                    try
                    {
                        this.file.MoveTo (newFileName);
                    }
                    catch (IOException)
                    {
                    }

                    // A new FileInfo on the original name, because MoveTo changed this.file to
                    // point at the "_old" file.
                    this.file = new FileInfo (oldFileName);
                    // Reopened even if the move failed, in which case writing continues at the end
                    // of the same file.
                    this.Writer = this.file.AppendText();
                }
            }
        }
	}
}
