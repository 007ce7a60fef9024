namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Status of the task a message stands for.
    /// </summary>
    public enum TaskStatus
    {
        NotApplicable,
        Open,
        Done
    }
}
