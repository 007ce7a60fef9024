namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Marks an object that is attached to message data as its tag.
    /// </summary>
    public interface IMessageDataTag
    {
    }
}
