/*
 * Checks when the startup banner is written to the default log: a line of 70 '=', then the
 * MessageHandler header and the process id. In remote mode it is written during start. In in-proc
 * mode no log file exists until the first logger, header or submit call, and that call starts the
 * file with the banner.
 */
using System;
using System.Diagnostics;
using System.IO;
using torneTec.Common.MessageHandler;
using Xunit;

namespace torneTec.Common.MessageHandler.Tests
{
    public class MessageServiceStartTests : ServiceFixture
    {
        private static readonly string Header = "MessageHandler" + Environment.NewLine;

        [Fact]
        public void RemoteModeWritesStartupHeaderAtInitialize()
        {
            this.StartRemote(settings => settings.Debug = true);

            string log = ReadLog(this.LogFile);
            Assert.StartsWith(new string('=', 70), log);
            Assert.Contains(Header, log);
            Assert.Contains("(" + Process.GetCurrentProcess().Id + ")", log);
            Assert.Contains("Resource file added: " + Path.Combine(this.ResourceFolder, "module10_de.mdf"), log);
            // With Debug on, the service's own trace file records the end of the remoting setup.
            Assert.Contains("MessageService: Init remoting service done.", ReadLog(Path.Combine(this.Folder, "MessageHandler.log")));
        }

        [Theory]
        [InlineData("logger")]
        [InlineData("header")]
        [InlineData("submit")]
        public void InProcModeWritesStartupHeaderOnFirstCall(string call)
        {
            MessageService service = this.StartInProc();
            // Starting in-proc alone creates no log file.
            Assert.False(File.Exists(this.LogFile));

            int processId = Process.GetCurrentProcess().Id;
            switch (call)
            {
                case "logger":
                    service.AddDefaultMessageLogger(processId, "Product", German);
                    break;
                case "header":
                    service.WriteProductHeader("Product", "Description", processId);
                    break;
                default:
                    service.InProcSubmitMessage(Storage(FileMissing, "a.txt"), English, true, false);
                    break;
            }

            string log = ReadLog(this.LogFile);
            Assert.StartsWith(new string('=', 70), log);
            Assert.Contains(Header, log);
        }
    }
}
