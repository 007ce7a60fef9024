// Stand-in for the maker's message resource handler library, written from its callers in the
// message handler: what is reported of a message resource file.
namespace torneTec.Common.MessageResourceHandler
{
    /// <summary>
    /// A message resource file as it is reported; ToString names the file, module numbers,
    /// language and version.
    /// </summary>
    public interface ITextResourceInfo
    {
        /// <summary>
        /// Gets the full path of the file.
        /// </summary>
        string Path { get; }
    }
}
