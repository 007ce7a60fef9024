/*
 * Runs the host executable under mono as a child process and drives its remoted IMessageService
 * over TCP from the test process. The host's config file supplies the channel's bindTo address and
 * port. The first line of the host's standard output shows the service is published. After an
 * empty line on its standard input, the host is expected to exit within ten seconds. The test then
 * reads the German and English log files to check the client's header and message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Xml.Linq;
using torneTec.Common.MessageHandler;
using torneTec.Common.MessageHandler.Storage;
using Xunit;

namespace torneTec.Common.MessageHandler.Tests
{
    public class HostTests : ServiceFixture
    {
        [Fact]
        public void ClientProcessUsesServicePublishedByHost()
        {
            string hostExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "torneTec.Common.MessageHandler.Host.exe");
            // Single throws unless the host config holds exactly one channel element; its bindTo
            // and port attributes form the tcp URL below.
            XElement channel = XDocument.Load(hostExe + ".config").Descendants("channel").Single();
            var start = new ProcessStartInfo("mono", "\"" + hostExe + "\" \"" + this.LogFile + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            // A tcp channel may be registered only once per AppDomain, and a second registration
            // throws, so an existing one is reused.
            if (ChannelServices.GetChannel("tcp") == null)
            {
                ChannelServices.RegisterChannel(new TcpClientChannel(), false);
            }

            using (Process host = Process.Start(start))
            {
                // ReadLine blocks until the host prints its first line, so the remote calls below
                // are not made before the service is published.
                Assert.StartsWith("MessageService published.", host.StandardOutput.ReadLine());
                var service = (IMessageService)Activator.GetObject(typeof(IMessageService),
                    string.Format("tcp://{0}:{1}/MessageService", (string)channel.Attribute("bindTo"), (string)channel.Attribute("port")));
                int processId = Process.GetCurrentProcess().Id;
                MessageDataStorage storage = Storage(FileMissing, "a.txt");

                service.RegisterClient(processId);
                service.AddResourcePath(this.ResourceFolder);
                service.AddDefaultMessageLogger(processId, "Client", German);
                service.WriteProductHeader("Client", "Remote client", processId);
                service.SubmitMessage(storage, German, true, false);
                // The text is requested in German, the language used to submit, and compared only
                // after the host has exited.
                string text = (string)service.GetMessageText(Proxy(storage), German, false).Result;
                service.UnregisterClient(processId);

                host.StandardInput.WriteLine();
                Assert.True(host.WaitForExit(10000));
                Assert.Equal("Datei a.txt fehlt.", text);
            }

            // Carriage returns are stripped so the header check holds with either line ending.
            string log = ReadLog(this.LogFile).Replace("\r", string.Empty);
            Assert.Contains("Client\nRemote client\n", log);
            Assert.Contains("Product Module:\tError\t", log);
            Assert.Contains("\t10,2:Datei a.txt fehlt. (0x1,", log);
            // The same message is also written to the English log, with its English text.
            Assert.Contains("\t10,2:File a.txt is missing. (0x1,", ReadLog(this.EnglishLogFile));
        }
    }
}
