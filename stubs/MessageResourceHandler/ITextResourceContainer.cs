// Stand-in for the maker's message resource handler library, written from its callers in the
// message handler: the container of the loaded message texts and help files.
using System;
using System.Globalization;
using System.IO;

namespace torneTec.Common.MessageResourceHandler
{
    /// <summary>
    /// Holds the message texts and help files of the message resource files (*.mdf) it was given.
    /// </summary>
    public interface ITextResourceContainer
    {
        /// <summary>
        /// Sets the handler each file is reported to when it is read.
        /// </summary>
        void SetReportHandler(Action<ITextResourceInfo, ResourceStateType> handler);

        /// <summary>
        /// Reads every *.mdf file of the folder; throws when the folder is not there.
        /// </summary>
        void AddResourcePath(string path, SearchOption searchOption);

        /// <summary>
        /// Gets the text of a message in the language asked, else in en-US, else null.
        /// </summary>
        string GetMessageText(int mainModule, int subModule, int messageCode, CultureInfo language);

        /// <summary>
        /// Gets the help file of a module in the language asked, else in en-US, else null.
        /// </summary>
        string GetHelpFile(int mainModule, int subModule, CultureInfo language);
    }
}
