/*
 * Groups the three numbers that identify one message text into a value type whose fields are fixed
 * at construction. Because it is a struct, its default value has all three numbers at zero.
 * Equality uses the default value-type comparison of the three fields.
 */
using System;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// Identifies a message text: main module, sub module and message code.
    /// </summary>
    [Serializable]
    public struct UniqueMessageId
    {
        private readonly int mainModuleNumber;
        private readonly int subModuleNumber;
        private readonly int messageCode;

        public UniqueMessageId(int mainModuleNumber, int subModuleNumber, int messageCode)
        {
            this.mainModuleNumber = mainModuleNumber;
            this.subModuleNumber = subModuleNumber;
            this.messageCode = messageCode;
        }

        public int MainModuleNumber
        {
            get { return this.mainModuleNumber; }
        }

        public int SubModuleNumber
        {
            get { return this.subModuleNumber; }
        }

        public int MessageCode
        {
            get { return this.messageCode; }
        }
    }
}
