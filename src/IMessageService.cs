/*
 * Contract of the message service as its clients call it. Products announce themselves with header
 * and terminator calls and submit message data with per-call logging and serialize flags. Clients
 * then query or change messages through IProxyMessageInfo handles, and most of those calls return
 * a ServiceQueryResult. Clients register and unregister by process id. ApplyRefWeight adds a
 * reference to a message, and ReleaseMessages takes each proxy paired with a number. Loggers,
 * resource paths and the log file are set up through the remaining members.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using torneTec.Common.MessageHandler.Storage;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// The message service as its clients call it, in process or through a remoting proxy.
    /// </summary>
    public interface IMessageService
    {
        /// <summary>
        /// Raised when a product writes its header.
        /// </summary>
        event EventHandler<ServiceEventArgs> ProductConnected;

        /// <summary>
        /// Raised when a product writes its terminator.
        /// </summary>
        event EventHandler<ServiceEventArgs> ProductDisconnected;

        /// <summary>
        /// Gets or sets whether debug messages are logged.
        /// </summary>
        bool IsDebugging { get; set; }

        /// <summary>
        /// Gets the file name of the default log file.
        /// </summary>
        string DefaultLogFile { get; set; }

        /// <summary>
        /// Takes an explicit log file; the overload below has the same arguments but no file.
        /// </summary>
        void AddMessageLogger(int processId, string productName, CultureInfo language, FileInfo logFile);

        void AddDefaultMessageLogger(int processId, string productName, CultureInfo language);

        void AddResourcePath(string resourcePath);

        /// <summary>
        /// Both the parent and the child are named by proxy handles, not by IMessage.
        /// </summary>
        ServiceQueryResult AddChildMessage(IProxyMessageInfo message, IProxyMessageInfo childMessage);

        ServiceQueryResult ApplyRefWeight(IProxyMessageInfo message);

        ServiceQueryResult GetChildMessages(IProxyMessageInfo message);

        ServiceQueryResult GetHelpFile(IProxyMessageInfo message, CultureInfo language);

        ServiceQueryResult GetMessageDataInfo(IProxyMessageInfo message);

        /// <summary>
        /// With preserveLinkParameter true, a placeholder such as {0} whose parameter has LinkInfo
        /// stays in the text instead of being filled.
        /// </summary>
        ServiceQueryResult GetMessageText(IProxyMessageInfo message, CultureInfo language, bool preserveLinkParameter);

        ServiceQueryResult GetMessageDataInfos(IEnumerable<IProxyMessageInfo> messages);

        ServiceQueryResult GetMessageInfo(IProxyMessageInfo message, CultureInfo language);

        /// <summary>
        /// One language applies to every requested message in the batch.
        /// </summary>
        ServiceQueryResult GetMessageInfos(IEnumerable<IProxyMessageInfo> messages, CultureInfo language);

        ServiceQueryResult GetParentMessage(IProxyMessageInfo message);

        ServiceQueryResult SetDefaultButton(IProxyMessageInfo message, DialogResultCode defaultButton);

        ServiceQueryResult SetInBlackList(IProxyMessageInfo message, bool inBlackList);

        ServiceQueryResult SetParent(IProxyMessageInfo message, IProxyMessageInfo parent);

        ServiceQueryResult SetTaskStatus(IProxyMessageInfo message, TaskStatus taskStatus);

        void RegisterClient(int processId);

        void ReleaseMessages(IEnumerable<KeyValuePair<IProxyMessageInfo, int>> messages);

        ServiceQueryResult RemoveChildMessage(IProxyMessageInfo message, IProxyMessageInfo childMessage);

        void SubmitMessages(IEnumerable<IMessageDataStorage> messageData, CultureInfo language, bool logging, bool serialize);

        void SubmitMessage(IMessageDataStorage messageData, CultureInfo language, bool logging, bool serialize);

        /// <summary>
        /// Same arguments as SubmitMessage, but it returns the created IMessage instead of nothing.
        /// </summary>
        IMessage InProcSubmitMessage(IMessageDataStorage messageData, CultureInfo language, bool logging, bool serialize);

        void UnregisterClient(int processId);

        /// <summary>
        /// The change is passed as updateFunc together with newValue, not through a dedicated
        /// setter such as SetDefaultButton or SetTaskStatus.
        /// </summary>
        ServiceQueryResult UpdateMessageData(IProxyMessageInfo message, VoidFunctor<IMessage, object> updateFunc, object newValue);

        void WriteProductHeader(string productname, string productDescription, int processId);

        void WriteProductTerminator(string productname, string productDescription, int processId);

        bool IsAlive();

        /// <summary>
        /// Takes the same process id that RegisterClient and UnregisterClient use.
        /// </summary>
        void KeepAlive(int processID);

        void ClearLogFile();

        /// <summary>
        /// The handler type matches IMessage.NewSubMessage; the same handler and messages are what
        /// UnregisterNewSubMessageEvents takes.
        /// </summary>
        ServiceQueryResult RegisterNewSubMessageEvents(IEnumerable<IProxyMessageInfo> messages, EventHandler<MessageEventArgs> evtHandler);

        void UnregisterNewSubMessageEvents(IEnumerable<IProxyMessageInfo> messages, EventHandler<MessageEventArgs> evtHandler);
    }
}
