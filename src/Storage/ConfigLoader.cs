/*
 * Fills an object's marked fields and properties from the appSettings of a configuration file by
 * reflection, turning each string value into the member's type with the given culture.
 * LoadAppConfig only resolves the running program's configuration file path and passes it to
 * LoadMappedAppConfig. LoadMappedAppConfig opens that file, walks the instance members of the
 * target's runtime type, skips those without ConfigElementAttribute, and looks up each remaining
 * one by its exact member name. The returned ConfigLoadingResult records whether the file existed
 * and whether any marked member found no key.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace torneTec.Common.MessageHandler.Storage
{
    /// <summary>
    /// Sets the [ConfigElement] fields and properties of an object from the appSettings of a
    /// configuration file; what the file does not hold keeps its default.
    /// </summary>
    public static class ConfigLoader
    {
        /// <summary>
        /// Both public and non-public instance members are searched, so private fields can be
        /// marked, but static members are never set.
        /// </summary>
        private const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Loads the settings from the running program's configuration file.
        /// </summary>
        public static ConfigLoadingResult LoadAppConfig(object target, CultureInfo culture)
        {
            return LoadMappedAppConfig(target, AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, culture);
        }

        /// <summary>
        /// Loads the settings from the given configuration file.
        /// </summary>
        public static ConfigLoadingResult LoadMappedAppConfig(object target, string configFile, CultureInfo culture)
        {
            // A null or missing file gives Loaded false and AllSet false, and the target is left
            // untouched.
            if (configFile == null || !File.Exists(configFile))
            {
                return new ConfigLoadingResult(configFile, false, false);
            }

            var fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = configFile;
            KeyValueConfigurationCollection settings = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None).AppSettings.Settings;

            // This stays true unless a marked member's name has no key. A key that exists but
            // cannot be converted throws instead of clearing the flag.
            bool allSet = true;
            foreach (MemberInfo member in target.GetType().GetMembers(MemberFlags))
            {
                if (!Attribute.IsDefined(member, typeof(ConfigElementAttribute)))
                {
                    continue;
                }

                KeyValueConfigurationElement setting = settings[member.Name];
                if (setting == null)
                {
                    allSet = false;
                    continue;
                }

                // The attribute's AttributeUsage allows only fields and properties, so any marked
                // member that is not a field is cast to PropertyInfo.
                var field = member as FieldInfo;
                if (field != null)
                {
                    field.SetValue(target, ConvertValue(setting.Value, field.FieldType, culture));
                }
                else
                {
                    var property = (PropertyInfo)member;
                    property.SetValue(target, ConvertValue(setting.Value, property.PropertyType, culture), null);
                }
            }

            return new ConfigLoadingResult(configFile, true, allSet);
        }

        /// <summary>
        /// Convert.ChangeType cannot produce a TimeSpan or a Version from a string, so those two
        /// types get their own parsers. For example, "00:01:30" gives 90 seconds for a TimeSpan
        /// member, and the Version constructor ignores the culture.
        /// </summary>
        private static object ConvertValue(string value, Type type, CultureInfo culture)
        {
            if (type == typeof(TimeSpan))
            {
                return TimeSpan.Parse(value, culture);
            }
            if (type == typeof(Version))
            {
                return new Version(value);
            }
            return Convert.ChangeType(value, type, culture);
        }
    }
}
