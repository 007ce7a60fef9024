using System.Globalization;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// A rule that decides whether a new message passes a filter.
    /// </summary>
    public interface IFilterRule
    {
        /// <summary>
        /// Returns true when the message passes the filter.
        /// </summary>
        bool ExecuteFilter(CultureInfo language, IMessage message);
    }
}
