/*
 * Checks where, and in which language, submitted messages are written. This covers the service's
 * default log in English and per-process loggers with their own file and language. It also covers
 * the banner lines of product header and terminator, moving logs aside on ClearLogFile, and the
 * language rule of a MessageLoggerManager default logger. Assertions look for tab-separated
 * fragments of a log line: module, severity, and the text with its module numbers and code.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using torneTec.Common.MessageHandler;
using torneTec.Common.MessageHandler.Storage;
using torneTec.Common.MessageResourceHandler;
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
            // This logger writes German text, while the service's own log keeps the English text
            // of the same message.
            service.AddMessageLogger(processId, "Product", German, new FileInfo(germanLog));

            service.SubmitMessage(Storage(FileMissing, "a.txt"), German, true, false);
            service.SubmitMessage(Storage(0x0000000A00020002UL, "b", "c"), German, true, false);
            // A raw storage with its own Text and a null language goes verbatim into the default
            // log, but not into the German logger's file.
            service.SubmitMessage(new RawMessageDataStorage { Text = "plain line", Data = Storage(0).Data }, null, true, false);
            // The terminator banner, a line of 70 '#', is written to the German logger's file as
            // well.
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
            // Client 42's logger is closed again when 42 unregisters, so ClearLogFile moves only
            // the service's two default logs to their _old names.
            service.RegisterClient(1);
            service.RegisterClient(42);
            service.AddMessageLogger(42, "Client", German, new FileInfo(Path.Combine(this.Folder, "client.log")));
            service.UnregisterClient(42);
            service.ClearLogFile();
            service.SubmitMessage(Storage(FileMissing, "a.txt"), English, true, false);

            // The startup '=' banner ends up in the moved files, while the fresh files hold only
            // the message submitted afterwards.
            Assert.Contains(new string('=', 70), ReadLog(Path.Combine(this.Folder, "app_old.log")));
            Assert.Contains(new string('=', 70), ReadLog(Path.Combine(this.Folder, "app_eng_old.log")));
            Assert.DoesNotContain(new string('=', 70), ReadLog(this.EnglishLogFile));
            Assert.DoesNotContain(new string('=', 70), ReadLog(this.LogFile));
            Assert.Contains("File a.txt is missing.", ReadLog(this.LogFile));
            // The log file of a client that is gone is closed, so it is not moved aside.
            Assert.False(File.Exists(Path.Combine(this.Folder, "client_old.log")));
        }

        [Fact]
        public void ProductBannersAreWrittenAndAnnounced()
        {
            MessageService service = this.StartRemote();
            var events = new List<string>();
            // The connected and disconnected handlers may run on other threads in either order.
            // The list is therefore locked while adding and sorted before comparing; "connected"
            // sorts first.
            var done = new CountdownEvent(2);
            service.ProductConnected += (sender, e) =>
            {
                lock (events)
                {
                    events.Add("connected " + e.ProductName + " " + e.ProcessId);
                }
                done.Signal();
            };
            service.ProductDisconnected += (sender, e) =>
            {
                lock (events)
                {
                    events.Add("disconnected " + e.ProductName + " " + e.ProcessId);
                }
                done.Signal();
            };

            service.WriteProductHeader("Product", "Description", 42);
            service.WriteProductTerminator("Product", "Description", 42);

            Assert.True(done.Wait(5000));
            Assert.Equal(new[] { "connected Product 42", "disconnected Product 42" }, events.OrderBy(item => item));
            string log = ReadLog(this.LogFile).Replace("\r", string.Empty);
            // The header is framed by '=' lines and the terminator by '#' lines, and each ends
            // with the process id in parentheses.
            Assert.Contains(new string('=', 70) + "\nProduct\nDescription\n", log);
            Assert.Contains("(42)\n" + new string('=', 70), log);
            Assert.Contains(new string('#', 70) + "\nProduct\nDescription\n", log);
            Assert.Contains("(42)\n" + new string('#', 70), log);
        }

        [Fact]
        public void FirstLanguageGetsDefaultFileAndEnglishItsOwn()
        {
            // Resources are read from the top folder only, and the message is built by a
            // MessageFactory directly, without a service.
            ITextResourceContainer resources = TextResourceContainerFactory.Create();
            resources.AddResourcePath(this.ResourceFolder, SearchOption.TopDirectoryOnly);
            IMessage message = new MessageFactory(resources).CreateMessage(Storage(FileMissing, "a.txt"), null);

            foreach (CultureInfo first in new[] { German, English })
            {
                // The default logger writes the first language to the given path and English to
                // the same name with _eng before the extension. A German default therefore fills
                // de-DE.log in German and de-DE_eng.log in English, while an English default
                // writes English to both.
                using (var manager = new MessageLoggerManager(Path.Combine(this.Folder, first.Name + ".log"), 500))
                {
                    manager.AddDefaultLogger(Process.GetCurrentProcess().Id, first);
                    manager.LogMessage(message);
                }
            }

            Assert.Contains("Datei a.txt fehlt.", ReadLog(Path.Combine(this.Folder, "de-DE.log")));
            Assert.Contains("File a.txt is missing.", ReadLog(Path.Combine(this.Folder, "de-DE_eng.log")));
            Assert.Contains("File a.txt is missing.", ReadLog(Path.Combine(this.Folder, "en-US.log")));
            Assert.Contains("File a.txt is missing.", ReadLog(Path.Combine(this.Folder, "en-US_eng.log")));
        }
    }
}
