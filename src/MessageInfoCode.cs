/*
 * Wraps a packed 64-bit message code and reads its fields by shift and mask. Equality and hashing
 * use only the raw value. ToString writes 16 hex digits, which the string constructor parses back.
 */
using System;
using System.Globalization;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// A message's code packed in a ulong:
    /// bits 0-15 message code, 16-31 sub module number, 32-47 main module number,
    /// 48-55 <see cref="Severity"/> and 56-63 <see cref="DialogFormat"/>.
    /// </summary>
    [Serializable]
    public struct MessageInfoCode : IEquatable<MessageInfoCode>
    {
        private readonly ulong code;

        public MessageInfoCode(ulong code)
        {
            this.code = code;
        }

        /// <summary>
        /// Initializes a new instance from the text that <see cref="ToString"/> writes.
        /// </summary>
        public MessageInfoCode(string code)
            : this(UInt64.Parse(code, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
        {
        }

        public Severity Severity
        {
            // Example: for 0x0102000300040005, Severity is (code >> 48) & 0xFF = 0x02, DialogInfo
            // is 0x01, and UniqueMessageId gets 3, 4 and 5.
            get { return (Severity)((this.code >> 48) & 0xFF); }
        }

        public DialogFormat DialogInfo
        {
            // A byte that matches no DialogFormat member is still cast and gives an undefined enum
            // value, not an error.
            get { return (DialogFormat)((this.code >> 56) & 0xFF); }
        }

        public UniqueMessageId UniqueMessageId
        {
            // Passes the three 16-bit fields from highest to lowest: bits 32-47, then 16-31, then
            // 0-15.
            get { return new UniqueMessageId((int)((this.code >> 32) & 0xFFFF), (int)((this.code >> 16) & 0xFFFF), (int)(this.code & 0xFFFF)); }
        }

        public override string ToString()
        {
            // X16 pads to 16 digits, so the code 0x1F prints as 000000000000001F.
            return this.code.ToString("X16", CultureInfo.InvariantCulture);
        }

        #region IEquatable Members

        public bool Equals(MessageInfoCode other)
        {
            return this.code == other.code;
        }

        public override bool Equals(object obj)
        {
            return obj is MessageInfoCode && this.Equals((MessageInfoCode)obj);
        }

        public override int GetHashCode()
        {
            // Hashing the same raw ulong that Equals compares gives equal codes equal hashes.
            return this.code.GetHashCode();
        }

        #endregion

        #region operators

        public static bool operator ==(MessageInfoCode a, MessageInfoCode b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(MessageInfoCode a, MessageInfoCode b)
        {
            return !a.Equals(b);
        }

        #endregion
    }
}
