using System;

namespace torneTec.Common.MessageHandler.Storage
{
    /// <summary>
    /// A handle on a message; two handles are equal when their ids are.
    /// </summary>
    [Serializable]
    public sealed class ProxyMessageInfo : IProxyMessageInfoInProc, IEquatable<ProxyMessageInfo>
    {
        private readonly Guid id;
        private readonly DateTime timeStamp;

        /// <summary>
        /// Set only in process; a handle passed to another process arrives without it.
        /// </summary>
        [NonSerialized]
        private IMessage message;

        public ProxyMessageInfo(Guid id, DateTime timeStamp)
        {
            this.id = id;
            this.timeStamp = timeStamp;
        }

        public Guid Id
        {
            get { return this.id; }
        }

        public DateTime TimeStamp
        {
            get { return this.timeStamp; }
        }

        public IMessage Message
        {
            get { return this.message; }
            internal set { this.message = value; }
        }

        #region IEquatable Members

        public bool Equals(ProxyMessageInfo other)
        {
            return other != null && this.id == other.id;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as ProxyMessageInfo);
        }

        public override int GetHashCode()
        {
            return this.id.GetHashCode();
        }

        #endregion
    }
}
