/*
 * Exercises the new-message filter registrar. A filter rule decides, message by message, whether
 * the registered callback receives it. Filters can be nested under a parent filter id, a callback
 * that throws gets removed, and callbacks or whole filters can be unregistered. Delivery is
 * awaited on an event with a timeout before the tests check what arrived.
 */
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
    public class MessageFilterTests : ServiceFixture
    {
        /// <summary>
        /// Lets messages with message code 1 pass.
        /// </summary>
        private sealed class CodeOneRule : IFilterRule
        {
            /// <summary>
            /// Reads only the message-code part of the unique id, so code 1 passes whatever its
            /// module or severity.
            /// </summary>
            public bool ExecuteFilter(CultureInfo language, IMessage message)
            {
                return message.Data.MessageCode.UniqueMessageId.MessageCode == 1;
            }
        }

        [Fact]
        public void FilterHandsMatchingNewMessagesToSubscriber()
        {
            MessageService service = this.StartRemote();
            var received = new List<IMessageInfo>();
            var done = new ManualResetEvent(false);
            // Of the two submitted messages, only error reaches this callback, as the Single call
            // below requires.
            service.NewMessageFilterRegistrar.Register(new ErrorRule(), infos =>
            {
                received.AddRange(infos);
                done.Set();
            });
            MessageDataStorage error = Storage(FileMissing, "a.txt");
            // The final query still finds this message in the service, even though CreateStub is
            // off.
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
        public void InProcFilterHandsMatchingMessagesToSubscriber()
        {
            MessageService service = this.StartInProc();
            var received = new List<IMessageInfo>();
            var done = new ManualResetEvent(false);
            service.NewMessageFilterRegistrar.Register(new ErrorRule(), infos =>
            {
                received.AddRange(infos);
                done.Set();
            });
            // An in-proc submission returns the IMessage itself, so the callback's info must carry
            // that same instance.
            service.InProcSubmitMessage(Storage(OpenLink, "b", "c"), German, false, false);
            IMessage error = service.InProcSubmitMessage(Storage(FileMissing, "a.txt"), German, false, false);

            Assert.True(done.WaitOne(5000));
            Assert.Same(error, received.Single().Message);
        }

        [Fact]
        public void NestedFilterDeliversUntilUnregistered()
        {
            MessageService service = this.StartRemote();
            INewMessageFilterRegistrar registrar = service.NewMessageFilterRegistrar;
            var nested = new List<string>();
            int failures = 0;
            var batch = new AutoResetEvent(false);
            Action<IEnumerable<IMessageInfo>> nestedCallback = infos =>
            {
                lock (nested)
                {
                    nested.AddRange(infos.Select(info => info.Text));
                }
            };
            // This callback throws. It has run once by the end of the first submit and the log
            // shows it removed, so failures stays 1 for later submits.
            int errors = registrar.Register(new ErrorRule(), infos =>
            {
                Interlocked.Increment(ref failures);
                throw new InvalidOperationException("callback failed");
            });
            // Nested under the errors filter id. nested keeps receiving texts even after that
            // filter's own callback has been removed.
            int codeOne = registrar.Register(errors, new CodeOneRule(), nestedCallback);
            // A filter with a null rule sets batch on each delivery, and submit waits for that
            // before checking.
            registrar.Register(null, infos => batch.Set());
            Action<string> submit = file =>
            {
                // The OR puts 0x02 into the byte that decodes as Error in MessageRulesTests, so
                // both messages are errors. Per the assertion below, only the FileMissing text
                // reaches nested.
                service.SubmitMessages(new[] { Storage(FileMissing, file), Storage(OpenLink | 0x0002000000000000UL, file, "b") }, English, false, false);
                Assert.True(batch.WaitOne(5000));
                // batch only shows that one filter has run, so the sleep lets the other deliveries
                // finish.
                Thread.Sleep(300);
            };

            submit("1");
            submit("2");
            Assert.Equal(new[] { "File 1 is missing.", "File 2 is missing." }, nested);
            Assert.Equal(1, failures);
            Assert.Contains("=> Callback removed.", ReadLog(this.LogFile));

            // With its callback unregistered, the nested filter delivers nothing for submit 3.
            // Removing the parent errors filter also drops the nested one, so the count stays 2
            // and registering under codeOne returns -1.
            registrar.UnregisterCallback(codeOne, nestedCallback);
            submit("3");
            registrar.Register(codeOne, null, nestedCallback);
            registrar.UnregisterFilter(errors);
            submit("4");
            Assert.Equal(2, nested.Count);
            Assert.Equal(-1, registrar.Register(codeOne, null, nestedCallback));
        }
    }
}
