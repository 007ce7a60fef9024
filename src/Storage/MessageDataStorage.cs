using System;

namespace torneTec.Common.MessageHandler.Storage
{
    /// <summary>
    /// What a client submits to create a message, passed by value.
    /// </summary>
    [Serializable]
    public class MessageDataStorage : IMessageDataStorage
    {
        public Guid Id { get; set; }

        public IMessageDataInternal Data { get; set; }

        public IProxyMessageInfo Parent { get; set; }

        public bool AsSibling { get; set; }

        public bool CreateStub { get; set; }

        public bool IsVirtual { get; set; }
    }
}
