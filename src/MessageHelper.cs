using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Fills the placeholders of message texts.
    /// </summary>
    internal static class MessageHelper
    {
        /// <summary>
        /// Matches a placeholder such as {0} or {1:N2}: its index and the rest of its format.
        /// </summary>
        private static readonly Regex Placeholder = new Regex(@"\{(\d+)([^{}]*)\}");

        /// <summary>
        /// Replaces the placeholders {0}, {1} … with the parameter values, formatted in the given
        /// language. With preserveLinkParameter a parameter that has link information keeps its
        /// placeholder. A null text gives the missing resource text; a text that asks for more
        /// parameters than given is followed by the missing parameter text.
        /// </summary>
        public static string ReplaceParameterPlaceholder(string text, ICollection<IParameterListItem> parameters, CultureInfo language, bool preserveLinkParameter)
        {
            if (text == null)
            {
                return Properties.Resources.ResourceFileNotFound;
            }

            var items = parameters != null ? new List<IParameterListItem>(parameters) : new List<IParameterListItem>(0);
            bool missing = false;
            string result = Placeholder.Replace(text, match =>
            {
                int index = Int32.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                if (index >= items.Count)
                {
                    missing = true;
                    return match.Value;
                }

                IParameterListItem item = items[index];
                if (preserveLinkParameter && !string.IsNullOrEmpty(item.LinkInfo))
                {
                    return match.Value;
                }

                return string.Format(language, "{0" + match.Groups[2].Value + "}", item.Value);
            });

            return missing ? result + " " + Properties.Resources.NotEnoughParameters : result;
        }
    }
}
