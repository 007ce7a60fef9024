/*
 * Checks that the service's MessageSerializer writes messages to an XML file and that its
 * deserializer reads them back with ids, parameters, codes and parent links. One test serializes
 * chosen messages into a given file. The other submits a four-level tree plus a sibling and reads
 * them from the serializer's own file. It reads them in three ways: all at once, the children of
 * one message, or only the roots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using torneTec.Common.MessageHandler;
using torneTec.Common.MessageHandler.Storage;
using Xunit;

namespace torneTec.Common.MessageHandler.Tests
{
    public class MessageSerializerTests : ServiceFixture
    {
        [Fact]
        public void SerializeMessagesWritesEachMessageOnItsOwn()
        {
            MessageService service = this.StartInProc();
            IMessage first = service.InProcSubmitMessage(Storage(FileMissing, "x", 5), English, false, false);
            IMessage second = service.InProcSubmitMessage(Storage(OpenLink, "y", 6), English, false, false);
            string path = Path.Combine(this.Folder, "messages.xml");
            // A message without data is written with its ID and Parent alone.
            Guid withoutData = Guid.NewGuid();
            // The file already holds one entry, so the serialized messages follow it and it is
            // read back first.
            File.WriteAllText(path, string.Format("\n<Message ID=\"{0}\" Parent=\"{1}\" />", withoutData, Guid.Empty));

            service.MessageSerializer.SerializeMessages(new[] { first, second }, path);
            // Reading goes through the IMessageDeserializer side of the same serializer object.
            List<IMessage> read = ((IMessageDeserializer)service.MessageSerializer).DeserializeAllMessages(path).ToList();

            Assert.Equal(new[] { withoutData, first.Id, second.Id }, read.Select(message => message.Id));
            // The entry without data comes back as a virtual message.
            Assert.True(read[0].IsVirtual);
            Assert.Equal(new object[] { "x", 5 }, read[1].Data.Parameter.Select(parameter => parameter.Value));
            Assert.Equal(new object[] { "y", 6 }, read[2].Data.Parameter.Select(parameter => parameter.Value));
            Assert.Equal(new MessageInfoCode(OpenLink), read[2].Data.MessageCode);
            // A message submitted without a parent is read back with Parent null.
            Assert.Null(read[2].Parent);
        }

        [Fact]
        public void SubmittedTreeIsReadBackFromSerializationFile()
        {
            MessageService service = this.StartInProc();
            // Every message in this tree is submitted with the last argument true, and the reading
            // below depends on it.
            IMessage root = service.InProcSubmitMessage(Storage(FileMissing, "x"), English, false, true);
            MessageDataStorage childData = Storage(FileMissing, "y");
            childData.Parent = ProxyMessageInfoFactory.Create(root);
            IMessage child = service.InProcSubmitMessage(childData, English, false, true);
            MessageDataStorage grandchildData = Storage(FileMissing, "g");
            grandchildData.Parent = ProxyMessageInfoFactory.Create(child);
            IMessage grandchild = service.InProcSubmitMessage(grandchildData, English, false, true);
            MessageDataStorage greatGrandchildData = Storage(FileMissing, "h");
            greatGrandchildData.Parent = ProxyMessageInfoFactory.Create(grandchild);
            IMessage greatGrandchild = service.InProcSubmitMessage(greatGrandchildData, English, false, true);
            // A sibling of the root gives it a virtual parent, and the root is written again.
            MessageDataStorage siblingData = Storage(FileMissing, "z");
            siblingData.Parent = ProxyMessageInfoFactory.Create(root);
            siblingData.AsSibling = true;
            IMessage sibling = service.InProcSubmitMessage(siblingData, English, false, true);

            var deserializer = (IMessageDeserializer)service.MessageSerializer;
            // The root appears in the file more than once, so ids are compared after Distinct.
            List<IMessage> read = deserializer.DeserializeAllMessages().ToList();

            Assert.True(sibling.Parent.IsVirtual);
            Assert.Equal(new[] { root.Id, child.Id, grandchild.Id, greatGrandchild.Id, sibling.Id }, read.Select(message => message.Id).Distinct());
            IMessage readChild = read.Single(message => message.Id == child.Id);
            Assert.Equal(root.Id, readChild.Parent.Id);
            Assert.Equal(new object[] { "y" }, readChild.Data.Parameter.Select(parameter => parameter.Value));
            // DeserializeMessage returns the direct children of the given message only, not the
            // grandchild.
            Assert.Equal(new[] { child.Id }, deserializer.DeserializeMessage(root).Select(message => message.Id));
            // Root-only reading keeps the top two levels; deeper messages are no roots.
            Assert.Equal(new[] { root.Id, child.Id, sibling.Id }, deserializer.DeserializeAllRootMessages().Select(message => message.Id).Distinct());
        }
    }
}
