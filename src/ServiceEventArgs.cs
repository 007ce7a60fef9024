using System;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Event data of a product that connects to or disconnects from the service.
    /// </summary>
    [Serializable]
    public class ServiceEventArgs : EventArgs
    {
        private readonly string productName;
        private readonly int processId;

        public ServiceEventArgs(string productName, int processId)
        {
            this.productName = productName;
            this.processId = processId;
        }

        public string ProductName
        {
            get { return this.productName; }
        }

        public int ProcessId
        {
            get { return this.processId; }
        }
    }
}
