using System.Diagnostics;
using System.IO;
using torneTec.Common.MessageHandler;
using torneTec.Common.MessageHandler.Storage;
using Xunit;

namespace torneTec.Common.MessageHandler.Tests
{
    public class MessageLoggingTests : ServiceFixture
    {
        [Fact]
        public void MessagesAreLoggedInEachLoggersLanguage()
        {
            MessageService service = this.StartRemote();
            int processId = Process.GetCurrentProcess().Id;
            string germanLog = Path.Combine(this.Folder, "german.log");
            service.AddMessageLogger(processId, "Product", German, new FileInfo(germanLog));

            service.SubmitMessage(Storage(FileMissing, "a.txt"), German, true, false);
            service.SubmitMessage(Storage(0x0000000A00020002UL, "b", "c"), German, true, false);
            service.SubmitMessage(new RawMessageDataStorage { Text = "plain line", Data = Storage(0).Data }, null, true, false);
            service.WriteProductTerminator("Product", "Description", processId);

            string log = ReadLog(this.LogFile);
            string german = ReadLog(germanLog);
            Assert.Contains("Product Module:\tError\t", german);
            Assert.Contains("\t10,2:Datei a.txt fehlt. (0x1,", german);
            Assert.Contains("Product Module:\tError\t", log);
            Assert.Contains("\t10,2:File a.txt is missing. (0x1,", log);
            Assert.Contains("Product Module:\tInformation\t", log);
            Assert.Contains("plain line", log);
            Assert.DoesNotContain("plain line", german);
            Assert.Contains(new string('#', 70) + "\nProduct\nDescription\n", german.Replace("\r", string.Empty));
        }

        [Fact]
        public void ClearLogFileMovesLogAside()
        {
            MessageService service = this.StartRemote();
            service.ClearLogFile();
            service.SubmitMessage(Storage(FileMissing, "a.txt"), English, true, false);

            Assert.Contains(new string('=', 70), ReadLog(Path.Combine(this.Folder, "app_old.log")));
            Assert.DoesNotContain(new string('=', 70), ReadLog(this.LogFile));
            Assert.Contains("File a.txt is missing.", ReadLog(this.LogFile));
        }
    }
}
