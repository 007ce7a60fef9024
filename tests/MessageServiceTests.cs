/*
 * Drives a remote-mode MessageService through its query, update, tree, release, client and event
 * calls. Each call returns a ServiceQueryResult: QueryResult tells success, partial result,
 * timeout or not found, and Result carries the data. An unknown id whose handle is young counts as
 * a timeout, and once the handle is old it counts as not found; OldProxy makes the old case.
 * Several tests shorten the service's timers, then sleep or poll until the background work is
 * done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using torneTec.Common.MessageHandler;
using torneTec.Common.MessageHandler.Queries;
using torneTec.Common.MessageHandler.Storage;
using Xunit;

namespace torneTec.Common.MessageHandler.Tests
{
    public class MessageServiceTests : ServiceFixture
    {
        /// <summary>
        /// A handle on a message that is older than any query timeout.
        /// </summary>
        private static IProxyMessageInfo OldProxy(IMessageDataStorage storage)
        {
            // A handle five minutes old makes a lookup of an unknown id report not found at once
            // instead of a timeout.
            return new ProxyMessageInfo(storage.Id, DateTime.Now.AddMinutes(-5));
        }

        [Fact]
        public void SubmittedMessageAnswersQueries()
        {
            MessageService service = this.StartRemote();
            MessageDataStorage storage = Storage(FileMissing, "a.txt");
            service.SubmitMessage(storage, German, false, false);

            // Result is typed object and is cast to the interface the query returns.
            var data = (IMessageDataInfo)service.GetMessageDataInfo(Proxy(storage)).Result;
            Assert.Equal(storage.Id, data.Id);
            Assert.Equal(Severity.Error, data.MessageCode.Severity);
            var info = (IMessageInfo)service.GetMessageInfo(Proxy(storage), German).Result;
            Assert.Equal("Datei a.txt fehlt.", info.Text);
            Assert.Equal(storage.Id, info.Message.Id);
            // An id that was never submitted, with an old handle, is not found.
            Assert.Equal(QueryResult.MessageNotFoundInMessageContainer, service.GetMessageInfo(OldProxy(Storage(FileMissing)), German).QueryResult);
        }

        [Fact]
        public void UpdatesChangeTheStoredMessage()
        {
            MessageService service = this.StartRemote();
            MessageDataStorage storage = Storage(FileMissing, "a.txt");
            service.SubmitMessage(storage, German, false, false);

            // The three setters change the stored message directly.
            Assert.Equal(QueryResult.Success, service.SetTaskStatus(Proxy(storage), TaskStatus.Done).QueryResult);
            service.SetInBlackList(Proxy(storage), true);
            service.SetDefaultButton(Proxy(storage), DialogResultCode.Cancel);
            // UpdateMessageData passes its last argument to the delegate as value, so the
            // InBlackList set true above is reset to false.
            ServiceQueryResult updated = service.UpdateMessageData(Proxy(storage), (message, value) => message.Data.InBlackList = (bool)value, false);
            var data = (IMessageDataInfo)service.GetMessageDataInfo(Proxy(storage)).Result;
            Assert.Equal(QueryResult.Success, updated.QueryResult);
            Assert.Equal(TaskStatus.Done, data.TaskStatus);
            Assert.False(data.InBlackList);
            Assert.Equal(DialogResultCode.Cancel, ((IMessageInfo)service.GetMessageInfo(Proxy(storage), German).Result).Message.DefaultButton);
            // A null delegate yields Part_of_Result rather than Success.
            Assert.Equal(QueryResult.Part_of_Result, service.UpdateMessageData(Proxy(storage), null, true).QueryResult);
            Assert.Equal(QueryResult.MessageNotFoundInMessageContainer, service.SetTaskStatus(OldProxy(Storage(FileMissing)), TaskStatus.Done).QueryResult);
        }

        [Fact]
        public void MissingMessagesAreTimeoutWhileYoungThenNotFound()
        {
            MessageService service = this.StartRemote();
            MessageDataStorage known = Storage(FileMissing, "a.txt");
            service.SubmitMessage(known, German, false, false);
            MessageDataStorage unknown = Storage(FileMissing, "b.txt");

            // The same unknown id times out with a fresh handle, but is not found with an old one.
            Assert.Equal(QueryResult.MessageQueryTimeout, service.GetMessageText(Proxy(unknown), English, false).QueryResult);
            Assert.Equal(QueryResult.MessageNotFoundInMessageContainer, service.GetHelpFile(OldProxy(unknown), English).QueryResult);

            // For a list of handles, found messages fill the collection and failed handles go to
            // FailedQueries, so the whole result is Part_of_Result.
            ServiceQueryResult result = service.GetMessageInfos(new[] { Proxy(known), OldProxy(unknown) }, English);
            var infos = (QueryResultCollection<IMessageInfo>)result.Result;
            Assert.Equal(QueryResult.Part_of_Result, result.QueryResult);
            Assert.Equal("File a.txt is missing.", infos.Single().Text);
            Assert.Equal(unknown.Id, infos.FailedQueries.Single().Id);
            result = service.GetMessageDataInfos(new[] { Proxy(known), OldProxy(unknown) });
            var dataInfos = (QueryResultCollection<IMessageDataInfo>)result.Result;
            Assert.Equal(QueryResult.Part_of_Result, result.QueryResult);
            Assert.Equal(known.Id, dataInfos.Single().Id);
            Assert.Equal(unknown.Id, dataInfos.FailedQueries.Single().Id);
        }

        [Fact]
        public void MessageTreeIsBuiltAndChanged()
        {
            MessageService service = this.StartRemote();
            MessageDataStorage parent = Storage(FileMissing, "a");
            MessageDataStorage child = Storage(FileMissing, "b");
            child.Parent = Proxy(parent);
            // parent has no parent of its own, so AsSibling gives it a virtual root with code 0
            // holding parent and sibling as children.
            MessageDataStorage sibling = Storage(FileMissing, "c");
            sibling.Parent = Proxy(parent);
            sibling.AsSibling = true;
            service.SubmitMessages(new[] { parent, child }, English, false, false);
            service.SubmitMessage(sibling, English, false, false);

            Func<IProxyMessageInfo, IEnumerable<Guid>> children = message => ((List<IProxyMessageInfo>)service.GetChildMessages(message).Result).Select(item => item.Id);
            Assert.Equal(new[] { child.Id }, children(Proxy(parent)));
            // GetParentMessage of a top-level message returns that virtual root.
            var root = (IProxyMessageInfo)service.GetParentMessage(Proxy(parent)).Result;
            Assert.True(((IMessageDataInfo)service.GetMessageDataInfo(root).Result).MessageCode == new MessageInfoCode(0));
            Assert.Equal(new[] { parent.Id, sibling.Id }, children(root));

            // A null parent detaches child from parent.
            service.SetParent(Proxy(child), null);
            Assert.Empty(children(Proxy(parent)));
            service.AddChildMessage(Proxy(sibling), Proxy(child));
            Assert.Equal(new[] { child.Id }, children(Proxy(sibling)));
            service.RemoveChildMessage(Proxy(sibling), Proxy(child));
            // Removing a child that is already gone still reports Success.
            Assert.Equal(QueryResult.Success, service.RemoveChildMessage(Proxy(sibling), Proxy(child)).QueryResult);
            Assert.Empty(children(Proxy(sibling)));

            MessageDataStorage unknown = Storage(FileMissing, "d");
            // A failed SetParent returns the handle that was not found as its Result.
            ServiceQueryResult failed = service.SetParent(Proxy(child), OldProxy(unknown));
            Assert.Equal(QueryResult.MessageNotFoundInMessageContainer, failed.QueryResult);
            Assert.Equal(unknown.Id, ((IProxyMessageInfo)failed.Result).Id);
        }

        [Fact]
        public void ReleasedMessagesLeaveTheMap()
        {
            // A 100 ms release timer lets released messages leave the map within the test's waits.
            MessageService service = this.StartRemote(settings => settings.ReleaseTimerInterval = TimeSpan.FromMilliseconds(100));
            MessageDataStorage kept = Storage(FileMissing, "a");
            MessageDataStorage released = Storage(FileMissing, "b");
            MessageDataStorage late = Storage(FileMissing, "c");
            MessageDataStorage single = Storage(FileMissing, "d");
            service.SubmitMessages(new[] { kept, released }, English, false, false);
            service.SubmitMessage(single, English, false, false);
            // kept gets added weight, so the release of 50 below leaves it in the map, while
            // released is removed.
            service.ApplyRefWeight(Proxy(kept));

            // The release of a message not yet in the map waits for it.
            service.ReleaseMessages(new[]
            {
                new KeyValuePair<IProxyMessageInfo, int>(Proxy(kept), 50),
                new KeyValuePair<IProxyMessageInfo, int>(Proxy(released), 50),
                new KeyValuePair<IProxyMessageInfo, int>(Proxy(late), 50),
                new KeyValuePair<IProxyMessageInfo, int>(Proxy(single), 25)
            });
            // The sleep gives the release timer time to run before late is submitted.
            Thread.Sleep(300);
            service.SubmitMessages(new[] { late }, English, false, false);

            Func<IMessageDataStorage, QueryResult> query = storage => service.GetMessageDataInfo(OldProxy(storage)).QueryResult;
            // Polled, because late is removed by the timer only after it arrives.
            Assert.True(WaitFor(() => query(late) == QueryResult.MessageNotFoundInMessageContainer));
            Assert.Equal(QueryResult.MessageNotFoundInMessageContainer, query(released));
            Assert.Equal(QueryResult.Success, query(kept));
            // A single submitted stub holds the same weight, so releasing half of it keeps it.
            Assert.Equal(QueryResult.Success, query(single));
        }

        [Fact]
        public void LastClientGoneClearsTheMap()
        {
            MessageService service = this.StartRemote(settings =>
            {
                // The short check interval and 500 ms keep-alive timeout let a silent client time
                // out within the test.
                settings.CheckAliveTimeout = TimeSpan.FromMilliseconds(100);
                settings.KeepAliveTimeout = TimeSpan.FromMilliseconds(500);
            });
            MessageDataStorage storage = Storage(FileMissing, "a");
            service.SubmitMessage(storage, English, false, false);
            service.RegisterClient(1);
            service.RegisterClient(2);
            service.UnregisterClient(1);

            // Keep-alives every 100 ms for about a second keep client 2 alive past the 500 ms
            // timeout, so the message stays. Once they stop, client 2 times out as the last client
            // and the map is cleared.
            for (int i = 0; i < 10; i++)
            {
                service.KeepAlive(2);
                Thread.Sleep(100);
            }
            Assert.Equal(QueryResult.Success, service.GetMessageDataInfo(OldProxy(storage)).QueryResult);
            Assert.True(WaitFor(() => service.GetMessageDataInfo(OldProxy(storage)).QueryResult == QueryResult.MessageNotFoundInMessageContainer));
        }

        [Fact]
        public void FirstClientRotatesLogsAndLastClientClearsMapAndFilters()
        {
            // A maximum log size of 1 lets the twenty logged messages fill the default log beyond
            // it.
            WriteLibraryConfig("<add key=\"MaxLogFileSize\" value=\"1\" />");
            MessageService service = this.StartRemote();
            MessageDataStorage storage = Storage(FileMissing, "a");
            for (int i = 0; i < 20; i++)
            {
                service.SubmitMessage(Storage(FileMissing, i), English, true, false);
            }
            service.SubmitMessage(storage, English, true, false);
            int filterId = service.NewMessageFilterRegistrar.Register(new ErrorRule(), infos => { });

            // The first client registration moves the filled log to app_old.log and leaves an
            // empty log. Unregistering the last client clears messages and filters, so registering
            // under the old filter id returns -1.
            service.RegisterClient(1);
            Assert.Contains("File a is missing.", ReadLog(Path.Combine(this.Folder, "app_old.log")));
            Assert.Equal(string.Empty, ReadLog(this.LogFile));
            service.UnregisterClient(1);

            Assert.Equal(QueryResult.MessageNotFoundInMessageContainer, service.GetMessageDataInfo(OldProxy(storage)).QueryResult);
            Assert.Equal(-1, service.NewMessageFilterRegistrar.Register(filterId, null, null));
        }

        [Fact]
        public void InProcSubmitLinksUnderInProcParent()
        {
            MessageService service = this.StartInProc();
            service.AddDefaultMessageLogger(Process.GetCurrentProcess().Id, "Product", German);
            // In-proc submission returns the IMessage, and child and sibling refer to it through
            // handles made from it.
            IMessage parent = service.InProcSubmitMessage(Storage(FileMissing, "a.txt"), German, true, false);
            MessageDataStorage child = Storage(FileMissing, "b.txt");
            child.Parent = ProxyMessageInfoFactory.Create(parent);
            MessageDataStorage sibling = Storage(FileMissing, "c.txt");
            sibling.Parent = ProxyMessageInfoFactory.Create(parent);
            sibling.AsSibling = true;

            IMessage childMessage = service.InProcSubmitMessage(child, German, true, false);
            IMessage siblingMessage = service.InProcSubmitMessage(sibling, German, true, false);

            Assert.Equal(child.Id, childMessage.Id);
            // In-proc links join the same instances: child's Parent is parent itself, and the
            // virtual root created for the sibling is shared by parent and sibling.
            Assert.Same(parent, childMessage.Parent);
            Assert.Equal(new[] { childMessage }, parent.Children);
            Assert.True(parent.Parent.IsVirtual);
            Assert.Same(parent.Parent, siblingMessage.Parent);
            // The default logger added with German writes the German text into the default log.
            Assert.Contains("Datei b.txt fehlt.", ReadLog(this.LogFile));
        }

        [Fact]
        public void NewSubMessageEventReachesRegisteredHandler()
        {
            MessageService service = this.StartRemote();
            MessageDataStorage parent = Storage(FileMissing, "a");
            service.SubmitMessages(new[] { parent }, English, false, false);
            var received = new List<IMessage>();
            var done = new ManualResetEvent(false);
            EventHandler<MessageEventArgs> handler = (sender, e) =>
            {
                received.Add(e.Message);
                done.Set();
            };
            // The handler is tied to parent's handle, so submitting a child of parent raises it
            // with the new message.
            ServiceQueryResult result = service.RegisterNewSubMessageEvents(new[] { Proxy(parent) }, handler);
            MessageDataStorage child = Storage(FileMissing, "b");
            child.Parent = Proxy(parent);
            service.SubmitMessage(child, English, false, false);

            Assert.Equal(QueryResult.Success, result.QueryResult);
            Assert.True(done.WaitOne(5000));
            Assert.Equal(child.Id, received.Single().Id);
            Assert.Equal(parent.Id, received.Single().Parent.Id);

            // After unregistering, a further child raises nothing; the sleep gives any stray event
            // time to arrive before the count is checked.
            service.UnregisterNewSubMessageEvents(new[] { Proxy(parent) }, handler);
            MessageDataStorage second = Storage(FileMissing, "c");
            second.Parent = Proxy(parent);
            service.SubmitMessage(second, English, false, false);
            Thread.Sleep(300);
            Assert.Single(received);
        }
    }
}
