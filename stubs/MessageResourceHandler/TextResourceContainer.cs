// Stand-in for the maker's message resource handler library, written from its callers in the
// message handler: reads message resource files (*.mdf) and answers text and help file lookups.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace torneTec.Common.MessageResourceHandler
{
    /// <summary>
    /// Holds one file for each module and language. A message resource file is plain XML:
    /// <code>
    /// &lt;MessageResource MainModuleNumber="10" SubModuleNumber="2" Version="1.0.0.0" Language="de-DE" HelpFile="module10_de.chm"&gt;
    ///   &lt;Message Code="1"&gt;Datei {0} fehlt.&lt;/Message&gt;
    /// &lt;/MessageResource&gt;
    /// </code>
    /// </summary>
    internal sealed class TextResourceContainer : ITextResourceContainer
    {
        private const string DefaultLanguage = "en-US";

        private readonly Dictionary<string, TextResourceInfo> resources = new Dictionary<string, TextResourceInfo>();
        private readonly object syncRoot = new object();
        private Action<ITextResourceInfo, ResourceStateType> reportHandler;

        public void SetReportHandler(Action<ITextResourceInfo, ResourceStateType> handler)
        {
            this.reportHandler = handler;
        }

        /// <summary>
        /// A file loses to a file of the same module and language with an equal or higher version;
        /// the files of a module without an en-US file are discarded.
        /// </summary>
        public void AddResourcePath(string path, SearchOption searchOption)
        {
            string[] files = Directory.GetFiles(path, "*.mdf", searchOption);
            lock (this.syncRoot)
            {
                var added = new Dictionary<string, TextResourceInfo>();
                foreach (string file in files)
                {
                    TextResourceInfo info = new TextResourceInfo(file);
                    ResourceStateType state = Read(info);
                    if (state != ResourceStateType.Resource_Added)
                    {
                        this.Report(info, state);
                        continue;
                    }

                    string key = Key(info.MainModuleNumber, info.SubModuleNumber, info.Language);
                    TextResourceInfo loaded;
                    if (added.TryGetValue(key, out loaded) || this.resources.TryGetValue(key, out loaded))
                    {
                        if (loaded.Version >= info.Version)
                        {
                            this.Report(info, ResourceStateType.Smaller_Version_Skip);
                            continue;
                        }
                        this.Report(loaded, ResourceStateType.Smaller_Version_Skip);
                    }
                    added[key] = info;
                }

                foreach (TextResourceInfo info in added.Values)
                {
                    string defaultKey = Key(info.MainModuleNumber, info.SubModuleNumber, DefaultLanguage);
                    if (!added.ContainsKey(defaultKey) && !this.resources.ContainsKey(defaultKey))
                    {
                        this.Report(info, ResourceStateType.Resource_Default_Language_Missing);
                        continue;
                    }
                    this.resources[Key(info.MainModuleNumber, info.SubModuleNumber, info.Language)] = info;
                    this.Report(info, ResourceStateType.Resource_Added);
                }
            }
        }

        public string GetMessageText(int mainModule, int subModule, int messageCode, CultureInfo language)
        {
            string text = null;
            lock (this.syncRoot)
            {
                foreach (string name in new[] { language.Name, DefaultLanguage })
                {
                    TextResourceInfo info;
                    if (this.resources.TryGetValue(Key(mainModule, subModule, name), out info) && info.Messages.TryGetValue(messageCode, out text))
                    {
                        break;
                    }
                }
            }
            return text;
        }

        public string GetHelpFile(int mainModule, int subModule, CultureInfo language)
        {
            lock (this.syncRoot)
            {
                foreach (string name in new[] { language.Name, DefaultLanguage })
                {
                    TextResourceInfo info;
                    if (this.resources.TryGetValue(Key(mainModule, subModule, name), out info))
                    {
                        return info.HelpFile;
                    }
                }
            }
            return null;
        }

        private static string Key(int mainModule, int subModule, string language)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}", mainModule, subModule, language);
        }

        /// <summary>
        /// Reads the file into info and gives Resource_Added when it is a valid resource file, else
        /// the state it is discarded with.
        /// </summary>
        private static ResourceStateType Read(TextResourceInfo info)
        {
            XElement root;
            try
            {
                root = XDocument.Load(info.Path).Root;
            }
            catch (XmlException)
            {
                return ResourceStateType.Resource_Invalid;
            }
            if (root.Name != "MessageResource")
            {
                return ResourceStateType.Resource_Invalid;
            }

            Version version;
            if (!Version.TryParse((string)root.Attribute("Version"), out version))
            {
                return ResourceStateType.Resource_Version_Missing;
            }
            info.Version = version;

            try
            {
                info.Language = CultureInfo.GetCultureInfo((string)root.Attribute("Language") ?? string.Empty).Name;
            }
            catch (CultureNotFoundException)
            {
            }
            if (string.IsNullOrEmpty(info.Language))
            {
                return ResourceStateType.Resource_Language_Missing;
            }

            int number;
            if (!Int32.TryParse((string)root.Attribute("MainModuleNumber"), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return ResourceStateType.Resource_MainNumber_Missing;
            }
            info.MainModuleNumber = number;
            if (!Int32.TryParse((string)root.Attribute("SubModuleNumber"), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return ResourceStateType.Resource_SubNumber_Missing;
            }
            info.SubModuleNumber = number;

            info.HelpFile = (string)root.Attribute("HelpFile");
            if (info.HelpFile == null)
            {
                return ResourceStateType.Resource_Help_File_Missing;
            }

            foreach (XElement message in root.Elements("Message"))
            {
                if (!Int32.TryParse((string)message.Attribute("Code"), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                {
                    return ResourceStateType.Resource_Invalid;
                }
                info.Messages[number] = message.Value;
            }
            return ResourceStateType.Resource_Added;
        }

        private void Report(ITextResourceInfo info, ResourceStateType state)
        {
            if (this.reportHandler != null)
            {
                this.reportHandler(info, state);
            }
        }
    }
}
