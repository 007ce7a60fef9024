/*
 * Checks that library config settings apply at start. With Debug on and a maximum log size of 1,
 * the oversized default log is moved to app_old.log unchanged, while the small English log is
 * kept. Dispose is called twice, and the second call must not throw.
 */
using System.IO;
using torneTec.Common.MessageHandler;
using Xunit;

namespace torneTec.Common.MessageHandler.Tests
{
    public class MessageServiceSettingsTests : ServiceFixture
    {
        [Fact]
        public void LibraryConfigSetsDebugAndLogSizeAtStart()
        {
            WriteLibraryConfig("<add key=\"Debug\" value=\"true\" /><add key=\"MaxLogFileSize\" value=\"1\" />");
            string large = new string('x', 2000);
            File.WriteAllText(this.LogFile, large);
            File.WriteAllText(this.EnglishLogFile, "small");

            MessageService service = this.StartRemote();

            Assert.True(service.IsDebugging);
            Assert.True(service.IsAlive());
            Assert.Equal(this.LogFile, service.DefaultLogFile);
            Assert.Equal(large, ReadLog(Path.Combine(this.Folder, "app_old.log")));
            Assert.StartsWith("small", ReadLog(this.EnglishLogFile));
            Assert.Contains("Resource file added: ", ReadLog(this.LogFile));
            service.Dispose();
            service.Dispose();
        }
    }
}
