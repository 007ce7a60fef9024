// Stand-in for the maker's message resource handler library, written from its callers in the
// message handler: one message resource file as it was read.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace torneTec.Common.MessageResourceHandler
{
    /// <summary>
    /// One message resource file: one module in one language.
    /// </summary>
    internal sealed class TextResourceInfo : ITextResourceInfo
    {
        private readonly string path;
        private readonly Dictionary<int, string> messages = new Dictionary<int, string>();

        public TextResourceInfo(string path)
        {
            this.path = path;
        }

        public string Path
        {
            get { return this.path; }
        }

        public int MainModuleNumber { get; set; }

        public int SubModuleNumber { get; set; }

        public string Language { get; set; }

        public Version Version { get; set; }

        public string HelpFile { get; set; }

        /// <summary>
        /// Gets the message texts by their code.
        /// </summary>
        public Dictionary<int, string> Messages
        {
            get { return this.messages; }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} (module {1}.{2}, language {3}, version {4})",
                this.path, this.MainModuleNumber, this.SubModuleNumber, this.Language, this.Version);
        }
    }
}
