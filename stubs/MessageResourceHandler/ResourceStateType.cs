// Stand-in for the maker's message resource handler library, written from its callers in the
// message handler: the states a message resource file is reported with.
namespace torneTec.Common.MessageResourceHandler
{
    /// <summary>
    /// The state a message resource file is reported with.
    /// </summary>
    public enum ResourceStateType
    {
        Resource_Added,
        Smaller_Version_Skip,
        Resource_Invalid,
        Resource_Deleted,
        Resource_Help_File_Missing,
        Resource_Language_Missing,
        Resource_MainNumber_Missing,
        Resource_Path_Not_Accessible,
        Resource_SubNumber_Missing,
        Resource_Version_Missing,
        Resource_Default_Language_Missing,
        Parse_Error_Unknown
    }
}
