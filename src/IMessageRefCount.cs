namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Weighted reference count of a message that is handed on to clients.
    /// </summary>
    public interface IMessageRefCount
    {
        /// <summary>
        /// Increments the reference count by the configured weight.
        /// </summary>
        void ApplyRefWeight();

        /// <summary>
        /// Increments the reference count by the given weight.
        /// </summary>
        void ApplyRefWeight(int addRefWeight);

        /// <summary>
        /// Gets the current reference count.
        /// </summary>
        int CurrentRefCount { get; }

        /// <summary>
        /// Releases the reference count by the given weight and returns the new count.
        /// </summary>
        int ReleaseRefWeight(int refWeight);
    }
}
