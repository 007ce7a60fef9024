/*
 * Writes messages as XML Message elements appended to text files, and reads them back into message
 * objects. Each element is flat: it carries its own id, its parent's id, its data attributes and
 * Parameter child elements. The reader rebuilds parent links by looking up elements read earlier.
 * For the default file, one writer stays open across SerializeMessage calls, and the reading
 * methods on that file close it first. When a message container is supplied, the messages read are
 * added to it and the caller receives NewSubMessageProxy wrappers instead.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Globalization;
using torneTec.Common.MessageHandler.Storage;
using System.Security.Permissions;

namespace torneTec.Common.MessageHandler
{
    public class MessageSerializer : MarshalByRefObject, IMessageSerializer, IMessageDeserializer, IDisposable
    {
        private bool disposed = false;
        private FileInfo defaultSerializefile;
        private XmlWriter defaultWriter;
        private IMessageFactory factory;
        private XmlWriterSettings settings;
        private bool inProc;
        private IMessageContainer msgMap;
        /// <summary>
        /// Code 0 marks a message that had no data when written. Reading compares against it to
        /// choose between a virtual and a normal message.
        /// </summary>
        private MessageInfoCode virtualCode = new MessageInfoCode(0);

        public MessageSerializer(IMessageFactory factory, string path, IMessageContainer msgMap)
        {
            this.msgMap = msgMap;
            this.factory = factory;
            defaultSerializefile = new FileInfo(path);
            inProc = msgMap == null;
            settings = new XmlWriterSettings();
            settings.CheckCharacters = false; // avoid exception in case of special characters
            // Omitting the declaration and allowing fragments lets many top-level Message elements
            // be appended to one file, over several sessions, without a root element.
            settings.OmitXmlDeclaration = true;
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            // Closing the writer also closes the StreamWriter opened by AppendText.
            settings.CloseOutput = true;
            settings.Indent = true;
        }

        public void SerializeMessage(IMessage message)
        {
            // The default writer is created once and reused, so consecutive calls append to the
            // same open stream until a read or Dispose closes it.
            OpenWriter();
            DoSerializeMessage(message, defaultWriter);
            // DoSerializeMessage leaves the Message element open, so each caller ends it. Flush
            // pushes the text to the file while the writer stays open.
            defaultWriter.WriteEndElement();
            defaultWriter.Flush();
        }


        public void SerializeMessage(IMessage message, string path)
        {
            FileInfo output = new FileInfo(path);
            // Each call opens and closes its own writer in append mode and leaves the default
            // writer alone.
            using (XmlWriter writer = XmlWriter.Create(output.AppendText(), settings))
            {
                DoSerializeMessage(message, writer);
                writer.WriteEndElement();
                writer.Flush();
            }
        }

        public void SerializeMessages(IEnumerable<IMessage> messages, string path)
        {
            FileInfo output = new FileInfo(path);
            using (XmlWriter writer = XmlWriter.Create(output.AppendText(), settings))
            {
                foreach (IMessage message in messages)
                {
                    DoSerializeMessage(message, writer);
                    writer.WriteEndElement();
                }
                writer.Flush();
            }
        }

        public IEnumerable<IMessage> DeserializeAllMessages()
        {
            // Closing first flushes pending output and releases the file, so the read sees
            // everything written. A later SerializeMessage opens a fresh writer.
            CloseWriter();
            return DeserializeMessages(false, null, defaultSerializefile);
        }

        public IEnumerable<IMessage> DeserializeAllRootMessages()
        {
            CloseWriter();
            return DeserializeMessages(true, null, defaultSerializefile);
        }

        public IEnumerable<IMessage> DeserializeMessage(IMessage rootMessage)
        {
            CloseWriter();
            return DeserializeMessages(false, rootMessage, defaultSerializefile);
        }

        public IEnumerable<IMessage> DeserializeAllMessages(string path)
        {
            FileInfo atPath = new FileInfo(path);
            return DeserializeMessages(false, null, atPath);
        }

        public IEnumerable<IMessage> DeserializeAllRootMessages(string path)
        {
            FileInfo atPath = new FileInfo(path);
            return DeserializeMessages(true, null, atPath);
        }

        public IEnumerable<IMessage> DeserializeMessage(IMessage rootMessage, string path)
        {
            FileInfo atPath = new FileInfo(path);
            return DeserializeMessages(false, rootMessage, atPath);
        }

        private IEnumerable<IMessage> DeserializeMessages(bool onlyRootMessages, IMessage parent, FileInfo path)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.CheckCharacters = false; // avoid exception in case of special characters
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.CloseInput = true;
            IEnumerable<IMessage> ret;
            using (XmlReader reader = XmlReader.Create(path.OpenText(), settings))
            {
                // The result is a fully built list, so closing the reader at the end of the using
                // block does not affect it.
                ret = DoDeserializeMessages(onlyRootMessages, parent, reader);
            }
            return ret;
        }

        private static void DoSerializeMessage(IMessage message, XmlWriter writer)
        {
            // A newline before each element keeps appended messages on separate lines.
            writer.WriteWhitespace("\n");
            writer.WriteStartElement("Message");
            writer.WriteAttributeString("ID", message.Id.ToString());
            // Guid.Empty is written for a message without a parent, and the reader finds no known
            // parent under it.
            writer.WriteAttributeString("Parent", message.Parent != null ? message.Parent.Id.ToString() : Guid.Empty.ToString());
            if (message.Data != null)
            {
                writer.WriteAttributeString("Code", message.Data.MessageCode.ToString());
                writer.WriteAttributeString("ModuleName", message.Data.ModuleName);
                writer.WriteAttributeString("ProductName", message.Data.ProductName);
                // Numbers use the invariant culture so files read back the same on machines with
                // different regional settings.
                writer.WriteAttributeString("ThreadID", message.Data.ThreadId.ToString(CultureInfo.InvariantCulture));

                // ToBinary keeps the DateTimeKind together with the ticks, and DateTime.FromBinary
                // reverses it when reading.
                writer.WriteAttributeString("TimeStamp", message.Data.TimeStamp.ToBinary().ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("StackID", message.Data.StackId.ToString(CultureInfo.InvariantCulture));

                if (message.Data.Parameter != null)
                {
                    foreach (IParameterListItem param in message.Data.Parameter)
                    {
                        writer.WriteStartElement("Parameter");
                        // The assembly-qualified runtime type lets the reader resolve it with
                        // Type.GetType and parse the content as that type.
                        writer.WriteAttributeString("Type", param.Value.GetType().AssemblyQualifiedName);
                        if (param.LinkInfo != null && param.LinkInfo.Length > 0)
                        {
                            writer.WriteAttributeString("LinkInfo", param.LinkInfo); 
                        }
                        // WriteValue formats the value by XML rules for its type.
                        // WriteFullEndElement writes an explicit end tag even for empty content.
                        writer.WriteValue(param.Value);
                        writer.WriteFullEndElement();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the Message elements in file order. knownMessageMap maps each id seen to the
        /// message it became, so a child finds its parent only if the parent's element came
        /// earlier.
        /// </summary>
        private IEnumerable<IMessage> DoDeserializeMessages(bool onlyRootMessages, IMessage parent, XmlReader reader)
        {
            List<IMessage> messages = new List<IMessage>();
            Dictionary<Guid, IMessage> knownMessageMap = new Dictionary<Guid, IMessage>();

            // A given parent seeds the map so that its direct children can be attached to it.
            if (parent != null)
                knownMessageMap.Add(parent.Id, parent);

            reader.MoveToContent();
            do
            {
                Guid messageGuid = Guid.Empty;
                Guid messageParentGuid = Guid.Empty;

                MessageData messageData = null;
                if (reader.MoveToAttribute("ID"))
                    messageGuid = new Guid(reader.Value);

                if (reader.MoveToAttribute("Parent"))
                    messageParentGuid = new Guid(reader.Value);

                // With a parent given, only elements whose Parent attribute equals its id are
                // taken, so only direct children are read. All other elements are passed over
                // without being recorded.
                if ((parent == null) || (messageParentGuid == parent.Id))
                {
                    if (reader.MoveToAttribute("Code"))
                        messageData = DeserializeData(reader);
                    else
                        // A message written without data is read back as a virtual message.
                        messageData = MessageDataFactory.CreateData(virtualCode, null, null, null, 0, DateTime.Now, 0) as MessageData;

                    IMessage messageParent;
                    // TryGetValue leaves messageParent null for an unknown id, Guid.Empty
                    // included, and the message is then handled as having no parent.
                    knownMessageMap.TryGetValue(messageParentGuid, out messageParent);

                    // In root mode, a message is kept when it has no known parent or when its
                    // known parent has no parent itself. Example: for root R, child C and
                    // grandchild G in that order, R is kept; C is kept if R reports a null Parent;
                    // G is kept only if C reports a null Parent too.
                    if (!onlyRootMessages || messageParent == null || messageParent.Parent == null)
                    {
                        IMessage message = null;
                        // A fresh data object is built from the parsed fields and handed to the
                        // factory.
                        IMessageDataInternal md = MessageDataFactory.CreateData(messageData.MessageCode, messageData.Parameter, messageData.ModuleName, messageData.ProductName, messageData.ThreadId, messageData.TimeStamp, messageData.StackId);

                        // Virtual messages are built by CreateVirtualMessage from the timestamp,
                        // process, thread and stack values; all others by CreateMessage with the
                        // resolved parent.
                        if (messageData.MessageCode != virtualCode)
                        message = factory.CreateMessage(
                            messageGuid,
                            md,
                            messageParent,
                            md.StackId);
                        else
                            message = factory.CreateVirtualMessage(messageGuid, md.TimeStamp, md.ProcessId, md.ThreadId, md.StackId);

                        // A null result from the factory leaves the message out and unmapped, so
                        // its later children are read with no known parent.
                        if (message != null)
                        {
                            messages.Add(message);
                            knownMessageMap[messageGuid] = message;
                        }
                    }
                    else
                    {
                        // A skipped message stands for its parent, so its descendants are skipped
                        // too instead of being read as roots.
                        knownMessageMap[messageGuid] = messageParent;
                    }
                }
            } while (reader.ReadToNextSibling("Message"));
            reader.Close();

            // publish messages
            if (msgMap != null)
            {
                // The container receives the real messages, while the caller gets one proxy per
                // message, in the same order.
                List<IMessage> publishedMessages = new List<IMessage>(messages.Count);
                foreach (IMessage message in messages)
                    publishedMessages.Add(new NewSubMessageProxy(message));

                msgMap.Add(messages);

                // assing published messages to return collection
                messages = publishedMessages;
            }
            return messages;
        }

        private static MessageData DeserializeData(XmlReader reader)
        {
            // Called with the reader on the Code attribute. The remaining attributes are read by
            // name in a fixed sequence and parsed with the invariant culture.
            MessageInfoCode messageCode = new MessageInfoCode(reader.Value);
            reader.MoveToAttribute("ModuleName"); string moduleName = reader.Value;
            reader.MoveToAttribute("ProductName"); string productName = reader.Value;
            reader.MoveToAttribute("ThreadID"); int threadID = Int32.Parse(reader.Value, CultureInfo.InvariantCulture);
            reader.MoveToAttribute("TimeStamp"); DateTime timeStamp = DateTime.FromBinary(Int64.Parse(reader.Value, CultureInfo.InvariantCulture));
            reader.MoveToAttribute("StackID"); int stackID = Int32.Parse(reader.Value, CultureInfo.InvariantCulture);

            // The reader must be back on the element before it can look for Parameter children.
            reader.MoveToElement();
            List<IParameterListItem> param = DeserializeParameters(reader);

            return MessageDataFactory.CreateData(messageCode, param, moduleName, productName, threadID, timeStamp, stackID) as MessageData;
        }

        private static List<IParameterListItem> DeserializeParameters(XmlReader reader)
        {
            // Stays null, not empty, when the element has no Parameter child.
            List<IParameterListItem> param = null;
            if (reader.ReadToDescendant("Parameter"))
            {
                param = new List<IParameterListItem>();
                do
                {
                    string linkInfo = null;
                    Type paramType = null;
                    if (reader.MoveToAttribute("Type"))
                    {
                        string typeInfo = reader.Value;
                        // Resolves the assembly-qualified name written by DoSerializeMessage.
                        paramType = Type.GetType(typeInfo);
                    }
                    if (reader.MoveToAttribute("LinkInfo"))
                    {
                        linkInfo = reader.Value;
                    }
                    reader.MoveToElement();
                    // Reads the text content as the resolved type and moves the reader past the
                    // element.
                    object paramValue = reader.ReadElementContentAs(paramType, null);
                    if (linkInfo == null)
                    {
                      param.Add(new ParameterListItem(paramValue));  
                    }
                    else
                    {
                        param.Add(new ParameterListItem(paramValue, linkInfo));
                    }
                    
                }
                while (reader.Name != "Message");
            }
            return param;
        }

        private void OpenWriter()
        {
            if (defaultWriter == null)
                defaultWriter = XmlWriter.Create(defaultSerializefile.AppendText(), settings);
        }


        private void CloseWriter()
        {
            if (defaultWriter != null)
            {
                defaultWriter.Flush();
                defaultWriter.Close();
                defaultWriter = null;
            }
        }


        public void Dispose()
        {
            this.Dispose(true);

            GC.SuppressFinalize(this);
        }

        ~MessageSerializer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only the disposing path closes the writer. The finalizer path just marks the object
        /// disposed, because other managed objects must not be touched from a finalizer.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Free the managed resources. 
                    if (defaultWriter != null)
                    {
                        defaultWriter.Close();
                        defaultWriter = null;
                    }
                }

                // note disposing has been done.
                disposed = true;
            }
        }

        /// <summary>
        /// Returning null gives this remoted object an unlimited lease, so lease expiry does not
        /// end it while clients hold references.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
