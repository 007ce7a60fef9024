/*
 * Tests the pieces below the service: MessageInfoCode's packing of a 64-bit code, MessageFactory's
 * stack-id counter and default dialog button, and LoggerMap's sharing of one log writer among
 * processes.
 */
using System;
using System.IO;
using torneTec.Common.MessageHandler;
using torneTec.Common.MessageResourceHandler;
using Xunit;

namespace torneTec.Common.MessageHandler.Tests
{
    public class MessageRulesTests : ServiceFixture
    {
        [Fact]
        public void MessageInfoCodeUnpacksItsFieldsAndRoundTrips()
        {
            // Per the assertions, the top byte holds the dialog format (0x04 is OKCancel) and the
            // next byte the severity (0x02 is Error). Then come 0x000A for main module 10, 0x0003
            // for sub-module 3 and 0x0001 for code 1. ToString gives 16 hex digits that parse back
            // to an equal code.
            var code = new MessageInfoCode(0x0402000A00030001UL);

            Assert.Equal(DialogFormat.OKCancel, code.DialogInfo);
            Assert.Equal(Severity.Error, code.Severity);
            Assert.Equal(10, code.UniqueMessageId.MainModuleNumber);
            Assert.Equal(3, code.UniqueMessageId.SubModuleNumber);
            Assert.Equal(1, code.UniqueMessageId.MessageCode);
            Assert.Equal("0402000A00030001", code.ToString());
            Assert.True(code == new MessageInfoCode(code.ToString()));
        }

        [Fact]
        public void StackIdsWrapFrom0xffffTo0x1000()
        {
            // Virtual and real messages draw from one counter that starts at 0x1000 and returns to
            // 0x1000 after 0xffff.
            var factory = new MessageFactory(TextResourceContainerFactory.Create());

            Assert.Equal(0x1000, factory.CreateVirtualMessage().Data.StackId);
            // The loop uses ids 0x1001 through 0xfffe, so the next message gets 0xffff.
            for (int id = 0x1001; id < 0xffff; id++)
            {
                factory.CreateVirtualMessage();
            }
            Assert.Equal(0xffff, factory.CreateMessage(Storage(FileMissing), null).Data.StackId);
            Assert.Equal(0x1000, factory.CreateVirtualMessage().Data.StackId);
        }

        [Theory]
        [InlineData(DialogFormat.Question, DialogResultCode.OK)]
        [InlineData(DialogFormat.Admin, DialogResultCode.Cancel)]
        [InlineData(DialogFormat.QuestionCancel, DialogResultCode.OKCancel)]
        [InlineData(DialogFormat.NoDialog, DialogResultCode.NoDialog)]
        [InlineData((DialogFormat)9, DialogResultCode.None)]
        public void DefaultButtonFollowsDialogFormat(DialogFormat format, DialogResultCode button)
        {
            var factory = new MessageFactory(TextResourceContainerFactory.Create());

            // Shifting by 56 places the format in the top byte, the dialog field decoded in the
            // test above.
            IMessage message = factory.CreateMessage(Storage(((ulong)format << 56) | FileMissing), null);

            Assert.Equal(button, message.DefaultButton);
        }

        [Fact]
        public void LoggerMapSharesFileUntilLastProcessLeaves()
        {
            string file = Path.Combine(this.Folder, "shared.log");
            var map = new LoggerMap();
            // A second Create for the same file from another process returns the same LoggerInfo.
            // The writer stays open until both processes are removed, then it is disposed and the
            // file leaves the map.
            LoggerInfo first = map.Create(file, 1024, 1);

            Assert.Same(first, map.Create(file, 1024, 2));
            map.Remove(1);
            first.Writer.WriteLine("still open");
            map.Remove(2);
            Assert.False(map.Contains(file));
            Assert.Throws<ObjectDisposedException>(() => first.Writer.WriteLine("closed"));
        }
    }
}
