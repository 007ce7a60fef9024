using System;

namespace torneTec.Common.MessageHandler.Storage
{
    /// <summary>
    /// Marks a field or property that <see cref="ConfigLoader"/> sets from the appSettings value of
    /// its own name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ConfigElementAttribute : Attribute
    {
    }
}
