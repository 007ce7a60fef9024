using System;

namespace torneTec.Common.MessageHandler.Storage
{
    /// <summary>
    /// A parameter value of a message, with its link information if it is a link.
    /// </summary>
    [Serializable]
    public sealed class ParameterListItem : IParameterListItem
    {
        private readonly object value;
        private readonly string linkInfo;

        public ParameterListItem(object value)
            : this(value, null)
        {
        }

        public ParameterListItem(object value, string linkInfo)
        {
            this.value = value;
            this.linkInfo = linkInfo;
        }

        public object Value
        {
            get { return this.value; }
        }

        public string LinkInfo
        {
            get { return this.linkInfo; }
        }
    }
}
