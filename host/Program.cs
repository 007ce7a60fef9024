using System;
using System.Runtime.Remoting;

namespace torneTec.Common.MessageHandler.Host
{
    /// <summary>
    /// Publishes the <see cref="MessageService"/> through .NET Remoting, as its App.config sets
    /// it up, until Enter is pressed.
    /// </summary>
    internal static class Program
    {
        /// <param name="args">The full path of the default log file; the library's default when
        /// there is none.</param>
        private static void Main(string[] args)
        {
            RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
            using (var service = new MessageService())
            {
                service.Initialize(args.Length > 0 ? args[0] : null);
                RemotingServices.Marshal(service, "MessageService");
                Console.WriteLine("MessageService published. Press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
