using System;
using System.Globalization;

namespace torneTec.Common.MessageHandler.Storage
{
    /// <summary>
    /// A plain text that a client submits to be logged, passed by value.
    /// </summary>
    [Serializable]
    public class RawMessageDataStorage : MessageDataStorage, IRawMessageDataStorage
    {
        public string Text { get; set; }

        public CultureInfo Language { get; set; }
    }
}
