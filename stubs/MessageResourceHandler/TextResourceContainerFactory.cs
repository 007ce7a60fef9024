// Stand-in for the maker's message resource handler library, written from its callers in the
// message handler.
namespace torneTec.Common.MessageResourceHandler
{
    /// <summary>
    /// Creates text resource containers.
    /// </summary>
    public static class TextResourceContainerFactory
    {
        public static ITextResourceContainer Create()
        {
            return new TextResourceContainer();
        }
    }
}
