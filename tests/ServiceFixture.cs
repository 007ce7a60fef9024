using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using torneTec.Common.MessageHandler;
using torneTec.Common.MessageHandler.Storage;
using Xunit;

// MessageFilterChain keeps its container in static fields, so services must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace torneTec.Common.MessageHandler.Tests
{
    /// <summary>
    /// A temporary folder with a resource folder in it, and the service a test starts there.
    /// </summary>
    public abstract class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Module 10.2, code 1, Severity Error: 48-55 severity, 32-47 main, 16-31 sub, 0-15 code.
        /// </summary>
        protected const ulong FileMissing = 0x0002000A00020001UL;
        protected const ulong OpenLink = 0x0000000A00020002UL;
        protected static readonly CultureInfo German = new CultureInfo("de-DE");
        protected static readonly CultureInfo English = new CultureInfo("en-US");

        /// <summary>
        /// The library's own configuration file, which the service reads beside its assembly.
        /// </summary>
        private static readonly string LibraryConfig = typeof(MessageService).Assembly.Location + ".config";

        protected ServiceFixture()
        {
            this.Folder = Path.Combine(Path.GetTempPath(), "mh-" + Guid.NewGuid().ToString("N"));
            this.ResourceFolder = Path.Combine(this.Folder, "resources");
            Directory.CreateDirectory(this.ResourceFolder);
            this.LogFile = Path.Combine(this.Folder, "app.log");
            this.WriteResource("module10_en.mdf", "Version=\"1.0.0.0\" Language=\"en-US\" HelpFile=\"module10_en.chm\"",
                "<Message Code=\"1\">File {0} is missing.</Message><Message Code=\"2\">Open {0} for {1}.</Message>");
            this.WriteResource("module10_de.mdf", "Version=\"1.0.0.0\" Language=\"de-DE\" HelpFile=\"module10_de.chm\"",
                "<Message Code=\"1\">Datei {0} fehlt.</Message>");
        }

        protected string Folder { get; private set; }

        protected string ResourceFolder { get; private set; }

        protected string LogFile { get; private set; }

        protected string EnglishLogFile
        {
            get { return Path.Combine(this.Folder, "app_eng.log"); }
        }

        protected MessageService Service { get; private set; }

        /// <summary>
        /// Starts the service in remote mode with the resource folder added.
        /// </summary>
        protected MessageService StartRemote(Action<MessageServiceRemoteSettings> configure = null)
        {
            this.Service = new MessageService();
            if (configure != null)
            {
                configure(this.Service.RemoteSettings);
            }
            this.Service.Initialize(this.LogFile);
            this.Service.AddResourcePath(this.ResourceFolder);
            return this.Service;
        }

        protected MessageService StartInProc()
        {
            this.Service = new MessageService();
            this.Service.InitializeInProc(this.LogFile, new[] { this.ResourceFolder });
            return this.Service;
        }

        /// <summary>
        /// Writes a resource file of module 10.2 with the given attributes and messages.
        /// </summary>
        protected void WriteResource(string name, string attributes, string messages)
        {
            File.WriteAllText(Path.Combine(this.ResourceFolder, name),
                "<MessageResource MainModuleNumber=\"10\" SubModuleNumber=\"2\" " + attributes + ">" + messages + "</MessageResource>");
        }

        /// <summary>
        /// Writes the library's own configuration file with the given appSettings; Dispose deletes it.
        /// </summary>
        protected static void WriteLibraryConfig(string appSettings)
        {
            File.WriteAllText(LibraryConfig, "<configuration><appSettings>" + appSettings + "</appSettings></configuration>");
        }

        protected static MessageDataStorage Storage(ulong code, params object[] values)
        {
            var parameters = new List<IParameterListItem>();
            foreach (object value in values)
            {
                parameters.Add(value as IParameterListItem ?? new ParameterListItem(value));
            }
            return new MessageDataStorage
            {
                Id = Guid.NewGuid(),
                Data = MessageDataFactory.CreateData(new MessageInfoCode(code), parameters, "Module", "Product", Thread.CurrentThread.ManagedThreadId, DateTime.Now, 0),
                CreateStub = true
            };
        }

        protected static IProxyMessageInfo Proxy(IMessageDataStorage storage)
        {
            return new ProxyMessageInfo(storage.Id, storage.Data.TimeStamp);
        }

        /// <summary>
        /// Lets messages of severity Error pass.
        /// </summary>
        protected sealed class ErrorRule : IFilterRule
        {
            public bool ExecuteFilter(CultureInfo language, IMessage message)
            {
                return message.Data.MessageCode.Severity == Severity.Error;
            }
        }

        /// <summary>
        /// Reads a log file that the service still holds open.
        /// </summary>
        protected static string ReadLog(string path)
        {
            if (!File.Exists(path))
            {
                return string.Empty;
            }
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Waits until the condition holds, at most five seconds.
        /// </summary>
        protected static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        public void Dispose()
        {
            if (this.Service != null)
            {
                this.Service.Dispose();
            }
            File.Delete(LibraryConfig);
            try
            {
                Directory.Delete(this.Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
