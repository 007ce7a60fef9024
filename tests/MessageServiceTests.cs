using System;
using System.Collections.Generic;
using System.Globalization;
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
            return new ProxyMessageInfo(storage.Id, DateTime.Now.AddMinutes(-5));
        }

        [Fact]
        public void SubmittedMessageAnswersQueries()
        {
            MessageService service = this.StartRemote();
            MessageDataStorage storage = Storage(FileMissing, "a.txt");
            service.SubmitMessage(storage, German, false, false);

            Assert.Equal(QueryResult.Success, service.SetTaskStatus(Proxy(storage), TaskStatus.Done).QueryResult);
            service.SetInBlackList(Proxy(storage), true);
            var data = (IMessageDataInfo)service.GetMessageDataInfo(Proxy(storage)).Result;
            Assert.Equal(storage.Id, data.Id);
            Assert.Equal(Severity.Error, data.MessageCode.Severity);
            Assert.Equal(TaskStatus.Done, data.TaskStatus);
            Assert.True(data.InBlackList);
            var info = (IMessageInfo)service.GetMessageInfo(Proxy(storage), German).Result;
            Assert.Equal("Datei a.txt fehlt.", info.Text);
            Assert.Equal(DialogResultCode.OK, info.Message.DefaultButton);
        }

        [Fact]
        public void MissingMessagesAreTimeoutWhileYoungThenNotFound()
        {
            MessageService service = this.StartRemote();
            MessageDataStorage known = Storage(FileMissing, "a.txt");
            service.SubmitMessage(known, German, false, false);
            MessageDataStorage unknown = Storage(FileMissing, "b.txt");

            Assert.Equal(QueryResult.MessageQueryTimeout, service.GetMessageText(Proxy(unknown), English, false).QueryResult);
            Assert.Equal(QueryResult.MessageNotFoundInMessageContainer, service.GetHelpFile(OldProxy(unknown), English).QueryResult);

            ServiceQueryResult result = service.GetMessageInfos(new[] { Proxy(known), OldProxy(unknown) }, English);
            var infos = (QueryResultCollection<IMessageInfo>)result.Result;
            Assert.Equal(QueryResult.Part_of_Result, result.QueryResult);
            Assert.Equal("File a.txt is missing.", infos.Single().Text);
            Assert.Equal(unknown.Id, infos.FailedQueries.Single().Id);
            var dataInfos = (QueryResultCollection<IMessageDataInfo>)service.GetMessageDataInfos(new[] { Proxy(known) }).Result;
            Assert.True(dataInfos.AllSucceeded);
            Assert.Equal(known.Id, dataInfos.Single().Id);
        }

        [Fact]
        public void MessageTreeIsBuiltAndChanged()
        {
            MessageService service = this.StartRemote();
            MessageDataStorage parent = Storage(FileMissing, "a");
            MessageDataStorage child = Storage(FileMissing, "b");
            child.Parent = Proxy(parent);
            MessageDataStorage sibling = Storage(FileMissing, "c");
            sibling.Parent = Proxy(parent);
            sibling.AsSibling = true;
            service.SubmitMessages(new[] { parent, child, sibling }, English, false, false);

            Func<IProxyMessageInfo, IEnumerable<Guid>> children = message => ((List<IProxyMessageInfo>)service.GetChildMessages(message).Result).Select(item => item.Id);
            Assert.Equal(new[] { child.Id }, children(Proxy(parent)));
            var root = (IProxyMessageInfo)service.GetParentMessage(Proxy(parent)).Result;
            Assert.True(((IMessageDataInfo)service.GetMessageDataInfo(root).Result).MessageCode == new MessageInfoCode(0));
            Assert.Equal(new[] { parent.Id, sibling.Id }, children(root));

            service.SetParent(Proxy(child), null);
            Assert.Empty(children(Proxy(parent)));
            service.AddChildMessage(Proxy(sibling), Proxy(child));
            Assert.Equal(new[] { child.Id }, children(Proxy(sibling)));
            service.RemoveChildMessage(Proxy(sibling), Proxy(child));
            Assert.Equal(QueryResult.Success, service.RemoveChildMessage(Proxy(sibling), Proxy(child)).QueryResult);
            Assert.Empty(children(Proxy(sibling)));

            MessageDataStorage unknown = Storage(FileMissing, "d");
            ServiceQueryResult failed = service.SetParent(Proxy(child), OldProxy(unknown));
            Assert.Equal(QueryResult.MessageNotFoundInMessageContainer, failed.QueryResult);
            Assert.Equal(unknown.Id, ((IProxyMessageInfo)failed.Result).Id);
        }

        [Fact]
        public void ReleasedMessagesLeaveTheMap()
        {
            MessageService service = this.StartRemote(settings => settings.ReleaseTimerInterval = TimeSpan.FromMilliseconds(100));
            MessageDataStorage kept = Storage(FileMissing, "a");
            MessageDataStorage released = Storage(FileMissing, "b");
            MessageDataStorage late = Storage(FileMissing, "c");
            service.SubmitMessages(new[] { kept, released }, English, false, false);

            // The release of a message not yet in the map waits for it.
            service.ReleaseMessages(new[]
            {
                new KeyValuePair<IProxyMessageInfo, int>(Proxy(kept), 20),
                new KeyValuePair<IProxyMessageInfo, int>(Proxy(released), 50),
                new KeyValuePair<IProxyMessageInfo, int>(Proxy(late), 50)
            });
            Thread.Sleep(300);
            service.SubmitMessages(new[] { late }, English, false, false);

            Func<IMessageDataStorage, QueryResult> query = storage => service.GetMessageDataInfo(OldProxy(storage)).QueryResult;
            Assert.True(WaitFor(() => query(late) == QueryResult.MessageNotFoundInMessageContainer));
            Assert.Equal(QueryResult.MessageNotFoundInMessageContainer, query(released));
            Assert.Equal(QueryResult.Success, query(kept));
        }

        [Fact]
        public void LastClientGoneClearsTheMap()
        {
            MessageService service = this.StartRemote(settings =>
            {
                settings.CheckAliveTimeout = TimeSpan.FromMilliseconds(100);
                settings.KeepAliveTimeout = TimeSpan.FromMilliseconds(500);
            });
            MessageDataStorage storage = Storage(FileMissing, "a");
            service.SubmitMessage(storage, English, false, false);
            service.RegisterClient(1);
            service.RegisterClient(2);
            service.UnregisterClient(1);

            for (int i = 0; i < 10; i++)
            {
                service.KeepAlive(2);
                Thread.Sleep(100);
            }
            Assert.Equal(QueryResult.Success, service.GetMessageDataInfo(OldProxy(storage)).QueryResult);
            Assert.True(WaitFor(() => service.GetMessageDataInfo(OldProxy(storage)).QueryResult == QueryResult.MessageNotFoundInMessageContainer));
        }

        private sealed class ErrorRule : IFilterRule
        {
            public bool ExecuteFilter(CultureInfo language, IMessage message)
            {
                return message.Data.MessageCode.Severity == Severity.Error;
            }
        }

        [Fact]
        public void FilterHandsMatchingNewMessagesToSubscriber()
        {
            MessageService service = this.StartRemote();
            var received = new List<IMessageInfo>();
            var done = new ManualResetEvent(false);
            service.NewMessageFilterRegistrar.Register(new ErrorRule(), infos =>
            {
                received.AddRange(infos);
                done.Set();
            });
            MessageDataStorage error = Storage(FileMissing, "a.txt");
            error.CreateStub = false;
            MessageDataStorage warning = Storage(OpenLink, "b", "c");
            service.SubmitMessages(new[] { warning, error }, German, false, false);

            Assert.True(done.WaitOne(5000));
            IMessageInfo info = received.Single();
            Assert.Equal(error.Id, info.Message.Id);
            Assert.Equal("Datei a.txt fehlt.", info.Text);
            Assert.Equal(QueryResult.Success, service.GetMessageDataInfo(Proxy(error)).QueryResult);
        }

        [Fact]
        public void NewSubMessageEventReachesRegisteredHandler()
        {
            MessageService service = this.StartRemote();
            MessageDataStorage parent = Storage(FileMissing, "a");
            service.SubmitMessages(new[] { parent }, English, false, false);
            IMessage received = null;
            var done = new ManualResetEvent(false);
            ServiceQueryResult result = service.RegisterNewSubMessageEvents(new[] { Proxy(parent) }, (sender, e) =>
            {
                received = e.Message;
                done.Set();
            });
            MessageDataStorage child = Storage(FileMissing, "b");
            child.Parent = Proxy(parent);
            service.SubmitMessage(child, English, false, false);

            Assert.Equal(QueryResult.Success, result.QueryResult);
            Assert.True(done.WaitOne(5000));
            Assert.Equal(child.Id, received.Id);
            Assert.Equal(parent.Id, received.Parent.Id);
        }
    }
}
