using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using torneTec.Common.MessageResourceHandler;

namespace torneTec.Common.MessageHandler
{
    internal sealed class MessageResourceCollector
    {
        private const string ResourcesKey = "Resources";
        private const string torneTecRegRoot = @"SOFTWARE\torneTec";
        private const string GlobalMsgresPath = @"torneTec\MessageHandlerResources";
        private const string MessageHandlerProductPath = @"torneTec\MessageHandler\bin";

        /// <summary>
        /// Collects the message resource directories from the registry (optional) and
        /// from the common program files folder.
        /// </summary>
        /// <param name="includeRegistry">Whether the directories registered in the registry are included</param>
        /// <returns>The created collection of directory infos, never null</returns>
        public static IEnumerable<DirectoryInfo> GetResourceDirectories(bool includeRegistry)
        {
            Dictionary<string, bool> searchpathsFromRegistry = new Dictionary<string, bool>();

            if (includeRegistry)
            {
                // A missing registry root gives a null key, which the recursive reader treats as
                // no entries.
                IEnumerable<string> searchpaths = GetResourceDirectoriesFromRegistry(Registry.LocalMachine.OpenSubKey(torneTecRegRoot));
                foreach (var searchpath in searchpaths)
                {
                    // The dictionary is used as a set, so a folder registered more than once or
                    // also found below is listed only once.
                    searchpathsFromRegistry[searchpath] = true;
                }
            }

            string globalMsgresPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                                                    GlobalMsgresPath);
            // The common program files folders are added only when they exist; registry entries
            // are added whether they exist or not.
            if (Directory.Exists(globalMsgresPath))
            {
                searchpathsFromRegistry[globalMsgresPath] = true;
            }
			string messageHandlerProductPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
																					MessageHandlerProductPath);
			if (Directory.Exists(messageHandlerProductPath))
			{
				searchpathsFromRegistry[messageHandlerProductPath] = true;
			}

            return GetResourceDirectories(searchpathsFromRegistry.Keys);
        }

        /// <summary>
        /// Walks the whole key tree depth first; every value under any key named "Resources", at
        /// any depth, is taken as a folder path. Each key is closed once it has been walked.
        /// </summary>
        private static IEnumerable<string> GetResourceDirectoriesFromRegistry(RegistryKey subkey)
        {
            List<string> list = new List<string>();

            if (subkey != null)
            {
                RegistryKey curKey = subkey;
                string[] subKeys = subkey.GetSubKeyNames();

                foreach (string name in subKeys)
                {
                    // The loop variable is reused for the child key; curKey keeps the parent so
                    // sibling lookups still open from the right key.
                    subkey = curKey.OpenSubKey(name);

                    if (name == ResourcesKey)
                    {
                        foreach (string val in subkey.GetValueNames())
                        {
                            // The cast throws for a value that is not a string, which aborts the
                            // whole collection.
                            list.Add((string)subkey.GetValue(val));
                        }
                    }

                    list.AddRange(GetResourceDirectoriesFromRegistry(subkey));
                }
                curKey.Close();
            }

            return list;
        }

        /// <summary>
        /// Creates a collection of directory infos from a collection of directory path names. The directory infos are created
        /// by enumerating the directories specified by the directory path names
        /// </summary>
        /// <param name="dirs">A collection of directory path names</param>
        /// <returns>The created collection of directory infos, never null</returns>
        public static List<DirectoryInfo> GetResourceDirectories(IEnumerable<string> dirs)
        {
            // Folders are not checked for existence here; a caller gets DirectoryInfo objects that
            // may point nowhere.
            List<DirectoryInfo> result = new List<DirectoryInfo>();

            if (dirs != null)
            {
                foreach (string dir in dirs)
                {
                    DirectoryInfo di = new DirectoryInfo(dir);
                    result.Add(di);
                }
            }

            return result;
        }
    }
}
