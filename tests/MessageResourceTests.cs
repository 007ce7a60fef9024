/*
 * Checks how the resource files in the fixture's resource folder become texts, help files and log
 * lines. Texts come per language with English as the fallback. Broken or incomplete files are
 * skipped with a logged reason. Placeholders are filled from the message's parameters.
 */
using System.IO;
using torneTec.Common.MessageHandler;
using torneTec.Common.MessageHandler.Storage;
using Xunit;

namespace torneTec.Common.MessageHandler.Tests
{
    public class MessageResourceTests : ServiceFixture
    {
        [Fact]
        public void MessageTextsAndHelpFileComeFromResourceFolder()
        {
            MessageService service = this.StartRemote();
            MessageDataStorage storage = Storage(FileMissing, "a.txt");
            service.SubmitMessage(storage, German, true, false);

            Assert.Equal("Datei a.txt fehlt.", service.GetMessageText(Proxy(storage), German, false).Result);
            // No fr-FR resource file exists, so the English text is returned.
            Assert.Equal("File a.txt is missing.", service.GetMessageText(Proxy(storage), new System.Globalization.CultureInfo("fr-FR"), false).Result);
            // The help file comes from the German resource file.
            Assert.Equal("module10_de.chm", service.GetHelpFile(Proxy(storage), German).Result);

            string line = "Product Module:\tError\t";
            string text = "\t10,2:File a.txt is missing. (0x1,";
            foreach (string log in new[] { ReadLog(this.LogFile), ReadLog(this.EnglishLogFile) })
            {
                Assert.Contains(line, log);
                Assert.Contains(text, log);
            }
        }

        [Fact]
        public void InvalidFilesAreDiscardedWithTheirLogLine()
        {
            // Each of these files is rejected at start for a different reason, and the log names
            // each path with its own message.
            this.WriteResource("broken.mdf", "Version=\"1.0.0.0\"", "<Message");
            this.WriteResource("nolanguage.mdf", "Version=\"1.0.0.0\" HelpFile=\"x.chm\"", string.Empty);
            this.WriteResource("older.mdf", "Version=\"0.9.0.0\" Language=\"de-DE\" HelpFile=\"old.chm\"", "<Message Code=\"1\">Alt {0}.</Message>");
            // Module 11 gets only a German file, and the log notes that its en-US counterpart is
            // missing.
            File.WriteAllText(Path.Combine(this.ResourceFolder, "module11_de.mdf"),
                "<MessageResource MainModuleNumber=\"11\" SubModuleNumber=\"2\" Version=\"1.0.0.0\" Language=\"de-DE\" HelpFile=\"m11.chm\"><Message Code=\"1\">Elf</Message></MessageResource>");
            MessageService service = this.StartRemote();

            string log = ReadLog(this.LogFile);
            Assert.Contains("Invalid message resource file: '" + Path.Combine(this.ResourceFolder, "broken.mdf"), log);
            Assert.Contains("Invalid language information. File '" + Path.Combine(this.ResourceFolder, "nolanguage.mdf"), log);
            Assert.Contains("Skip resource: " + Path.Combine(this.ResourceFolder, "older.mdf"), log);
            Assert.Contains("No default language (en-US) resource file present: '" + Path.Combine(this.ResourceFolder, "module11_de.mdf"), log);

            // By the layout shown in MessageRulesTests, this is main module 11, sub-module 2, code
            // 1. German yields the not-found text, while module 10 still resolves below.
            MessageDataStorage storage = Storage(0x0000000B00020001UL);
            service.SubmitMessage(storage, German, false, false);
            Assert.Equal("The (language) resource file (.mdf) could not be found.", service.GetMessageText(Proxy(storage), German, false).Result);
            MessageDataStorage known = Storage(FileMissing, "a.txt");
            service.SubmitMessage(known, German, false, false);
            Assert.Equal("Datei a.txt fehlt.", service.GetMessageText(Proxy(known), German, false).Result);
        }

        [Fact]
        public void MissingResourceFolderIsLogged()
        {
            MessageService service = this.StartRemote();
            // A folder that does not exist is logged and dropped, and no exception reaches the
            // caller.
            service.AddResourcePath(Path.Combine(this.Folder, "none"));

            Assert.Contains("Invalid resource path: '" + Path.Combine(this.Folder, "none") + "'. Path is discarded.", ReadLog(this.LogFile));
        }

        [Fact]
        public void PlaceholderRules()
        {
            MessageService service = this.StartRemote();
            // The first parameter is a list item with a display text and a link; 1.5 is formatted
            // in each requested language.
            MessageDataStorage link = Storage(OpenLink, new ParameterListItem("manual", "help://manual"), 1.5);
            MessageDataStorage tooFew = Storage(OpenLink, "manual");
            service.SubmitMessages(new[] { link, tooFew }, English, false, false);

            // With the last argument true, {0} stays open while {1} is filled in German form as
            // 1,5; with false, the link item shows as manual.
            Assert.Equal("Open {0} for 1,5.", service.GetMessageText(Proxy(link), German, true).Result);
            Assert.Equal("Open manual for 1.5.", service.GetMessageText(Proxy(link), English, false).Result);
            // One parameter for two placeholders leaves {1} unfilled and appends a notice.
            Assert.Equal("Open manual for {1}. The message does not provide enough arguments for the message description.",
                service.GetMessageText(Proxy(tooFew), English, false).Result);
        }
    }
}
