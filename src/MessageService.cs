/*
 * Runs a message service in one of two modes: remoting, where Initialize does all setup at once
 * and a client manager tracks client processes, or in process, where log rotation, the startup
 * header and resource loading wait until the first logger, product header or in-process
 * submission. CommonInitialize loads the configuration and builds the tracer, message factory,
 * logger manager, serializer and filter chain manager, which all later calls rely on. Submitted
 * message data becomes messages through the factory, may be logged and serialized, and is then
 * passed to the filter chain manager. Query and update calls resolve a proxy to a message under
 * the message map's SyncRoot lock and return the outcome as a ServiceQueryResult. When the last
 * client leaves, or on Dispose, CleanUp empties the map, removes loggers and unregisters filters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using System.Text;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Security.Permissions;
using torneTec.Common.MessageHandler.Filter;
using torneTec.Common.MessageHandler.Queries;
using torneTec.Common.MessageHandler.Storage;
using torneTec.Common.MessageResourceHandler;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// MessageService manages collection of messages
    /// </summary>
    public sealed class MessageService : MarshalByRefObject, IMessageService, IDisposable
    {

        /// <summary>
        /// Guards Dispose so that its body runs at most once.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// en-US is used for loading the config file, for the startup header timestamp and for the
        /// service's own default logger.
        /// </summary>
        internal static readonly CultureInfo EnCulture = new CultureInfo("en-US");
        /// <summary>
        /// de-DE is used only to format the time of day in InternalRawSubmit log lines.
        /// </summary>
        internal static readonly CultureInfo DeCulture = new CultureInfo("de-DE");
        private const string ResourcesKey = "Resources";
        /// <summary>
        /// Report templates for RessourceStateHandler and InternalAddResourcePath; {0} receives
        /// either the resource info text or the resource path.
        /// </summary>
        private const string ResourceFileAdded = "Resource file added: {0}";
        private const string SkippedSmallerVersion = "Resource file with higher version already added. Skip resource: {0}";
        private const string InvalidResourceFile = "Invalid message resource file: '{0}'. File is discarded.";
        private const string InvalidHelpFileInfo = "Invalid help file information. File '{0}' is discarded.";
        private const string InvalidLanguageInfo = "Invalid language information. File '{0}' is discarded.";
        private const string InvalidMainModuleNumber = "Invalid main module number. File '{0}' is discarded.";
        private const string InvalidResourcePath = "Invalid resource path: '{0}'. Path is discarded.";
        private const string InvalidSubModuleNumber = "Invalid sub module number. File '{0}' is discarded.";
        private const string InvalidVersionInfo = "Invalid version information. File '{0}' is discarded.";
        private const string MissingDefaultLanguageFile = "No default language (en-US) resource file present: '{0}'. File is discarded.";
        private const string UnknownResourceParseError = "Could not parse message resource file: '{0}'";
        private const string ResourcePathAdded = "Resource path added: '{0}'.";

        /// <summary>
        /// These collaborators are created in CommonInitialize and stay null until Initialize or
        /// InitializeInProc has run.
        /// </summary>
        private IMessageFactory messageFactory;
        private MessageLoggerManager messageLoggerManager;
        private MessageSerializer messageSerializer;
        private ICustomTraceLogger tracer;
        private ClientManager clientManager;
        /// <summary>
        /// Only remoting mode creates a map; in process CommonInitialize assigns none, so the
        /// serializer and filter chain manager receive whatever this field holds at that moment.
        /// </summary>
        private IMessageContainer messageMap;
        private MessageFilterChainManager filterManager;
        /// <summary>
        /// Id of the hosting process; it tags the startup header, the service's default logger and
        /// every InternalRawSubmit line.
        /// </summary>
        private readonly int processId = Process.GetCurrentProcess().Id;
        /// <summary>
        /// Fixed by CommonInitialize; it chooses between the client-manager and release-map paths
        /// and the deferred in-process setup.
        /// </summary>
        private bool inProcess = false;
        /// <summary>
        /// Created with the object, so the report handler can be attached and resource paths added
        /// once initialization runs.
        /// </summary>
        private readonly ITextResourceContainer textResourceContainer = TextResourceContainerFactory.Create();
        /// <summary>
        /// Wrappers behind the ProductConnected and ProductDisconnected accessors;
        /// WriteProductHeader and WriteProductTerminator fire them.
        /// </summary>
        private readonly RemoteEventHandler<ServiceEventArgs> productConnected = new RemoteEventHandler<ServiceEventArgs>();
        private readonly RemoteEventHandler<ServiceEventArgs> productDisconnected = new RemoteEventHandler<ServiceEventArgs>();
        private MessageConverter messageConverter;
        private ReleaseMessagesMap releaseMap;
        /// <summary>
        /// Remoting sets this at the start of CommonInitialize; in process it stays false until
        /// InProcessFinalInitialization, and AddResourcePath queues paths during that window.
        /// </summary>
        private bool initialized;

        public MessageServiceRemoteSettings RemoteSettings
        {
            // Created lazily, so settings assigned before Initialize are the ones remoting setup
            // reads for Debug and the timeouts.
            get { return remoteSettings ?? (remoteSettings = new MessageServiceRemoteSettings()); }
            set { remoteSettings = value; }
        }

        public MessageService()
            : this(false)
        {
        }

        /// <summary>
        /// The flag is a starting value only: remoting replaces it with RemoteSettings.Debug, and
        /// InitConfigData then merges it with the config file.
        /// </summary>
        public MessageService(bool debug)
        {
            isDebugging = debug;
        }

        /// <summary>
        /// Remoting entry point: resource directories, log rotation, the client manager and the
        /// release map are all set up in this call.
        /// </summary>
        public void Initialize(string defaultLogFullPath)
        {
            CommonInitialize(false, defaultLogFullPath, null);
        }

        /// <summary>
        /// In-process entry point; a null directory list later selects GetResourceDirectories(true)
        /// in the final setup step.
        /// </summary>
        public void InitializeInProc(string defLogFileFullName, IEnumerable<string> defaultResourceDirs)
        {
            CommonInitialize(true, defLogFileFullName, defaultResourceDirs);
        }

        private void CommonInitialize(bool inProc, string defaultLogFullPath, IEnumerable<string> defaultResourceDirs)
        {
            // Returns early only after a remoting init, or after the in-process final setup has
            // completed.
            if (initialized) return;
            inProcess = inProc;
            string mode = inProcess ? "inproces" : "remoting";
            if (!inProcess)
            {
                // Set before any work, so a repeated call returns at once even if this one throws
                // part way through.
                initialized = true;
                //override remote isDebugging
                isDebugging = RemoteSettings.Debug;
            }

            // Must come before the first trace call, because InitConfigData is what creates the
            // tracer.
            this.InitConfigData();
            this.tracer.TraceMessage("Init {0} service ...", mode);


            //create category/resource maps
            this.textResourceContainer.SetReportHandler(RessourceStateHandler);

            //create factory
            this.messageFactory = new MessageFactory(this.textResourceContainer);
            //create logger
            this.messageLoggerManager = new MessageLoggerManager(defaultLogFullPath, settings.MaxLogFileSize);
            // Later paths derive from the logger manager's DefaultLogFile rather than from the
            // argument passed in.
            string defFilePath = this.messageLoggerManager.DefaultLogFile;
            // The trace log sits beside the default log file under the fixed name
            // MessageHandler.log.
            this.tracer.LogPath = Path.Combine(Path.GetDirectoryName(this.messageLoggerManager.DefaultLogFile), "MessageHandler.log");

            //create serialization file            
            var defFileInfo = new FileInfo(defFilePath);
            // The serialization file sits beside the default log with "_log.xlog" appended to its
            // base name; for example, logs/app.log gives logs/app_log.xlog.
            var serializationFile = Path.Combine(defFileInfo.Directory.FullName, Path.GetFileNameWithoutExtension(defFileInfo.Name) + "_log.xlog");

            //create messagemap
            if (!inProcess)
            {
                // The release map queues ReleaseMessages batches against this map on a
                // ReleaseTimerInterval cycle; the last-client handler forces it to process them.
                this.messageMap = new MessageMap(this.RemoteSettings.ServerQueryTimeout);
                this.releaseMap = new ReleaseMessagesMap(this.messageMap, this.RemoteSettings.ReleaseTimerInterval);
            }

            this.messageConverter = new MessageConverter(inProcess);
            this.messageSerializer = new MessageSerializer(this.messageFactory, serializationFile, this.messageMap);
            // The filter chain manager receives InternalRawSubmit as a callback, so it can write
            // lines into the service log.
            this.filterManager = new MessageFilterChainManager(this.messageMap, this.InternalRawSubmit, this.messageConverter, this.tracer);
            if (!inProcess)
            {
                // Logs are rotated before the header is written. WriteStartupLogHeader registers
                // the default logger for this process id, which is the id InternalRawSubmit logs
                // under, so resource reports that follow have a logger to write to.
                this.messageLoggerManager.RotateLogfiles(true);
                this.WriteStartupLogHeader();
                {
                    try
                    {
                        // A failure while resolving directories is reported to the log and does
                        // not stop startup; the client manager is still created after it.
                        IEnumerable<DirectoryInfo> resDirs = MessageResourceCollector.GetResourceDirectories(true);
                        foreach (DirectoryInfo directory in resDirs)
                        {
                            // Because initialized is already true in remoting mode, this goes
                            // straight to InternalAddResourcePath.
                            this.AddResourcePath(directory.FullName);
                        }
                    }
                    catch (Exception ex)
                    {
                        // preserve the message, that is generated when invalid app configurations are present
                        this.InternalRawSubmit(string.Format("Unknown exception when resolving message resource directories: {0}", ex.Message), Severity.Error, 0);
                    }
                    
                }

                // Uses CheckAliveTimeout, a zero span and KeepAliveTimeout. The handlers tie
                // client presence to log rotation on the first client and to cleanup on the last.
                this.clientManager = new ClientManager(this.RemoteSettings.CheckAliveTimeout, TimeSpan.Zero, this.RemoteSettings.KeepAliveTimeout, this.tracer);
                this.clientManager.LastClientRemoved += this.clientManager_LastClientRemoved;
                this.clientManager.FirstClientRegistered += this.clientManager_FirstClientRegistered;
                                
                this.tracer.TraceMessage("Service startup parameter-> CheckAliveTimeout:{0}, KeepAliveTimeout:{1}, ServerQueryTimeout:{2}, ReleaseTimerIntervall:{3}, LogFullPath: {4}, MessageRefWeight: {5}, MaxLogFileSize: {6}",
                                        this.remoteSettings.CheckAliveTimeout, this.remoteSettings.KeepAliveTimeout, this.RemoteSettings.ServerQueryTimeout, 
                                        this.RemoteSettings.ReleaseTimerInterval, defFilePath, MessageServiceConfiguration.MessageRefWeight, this.settings.MaxLogFileSize);
                this.tracer.TraceMessage("Init remoting service done.");     
            }
            else
            {
                // Directories are only stored here and are loaded in InProcessFinalInitialization.
                this.resDirs = defaultResourceDirs;
                // Only a null list selects the GetResourceDirectories(true) lookup; an empty list
                // means no directories from that source.
                this.inProcUseResDirsFromRegistry = this.resDirs == null;
            }
        }

        /// <summary>
        /// Completes in-process setup once: it runs under the lock, so concurrent first callers
        /// wait until it is done and run it only once.
        /// </summary>
        private void InProcessFinalInitialization()
        {
            // The check on initialized is inside the lock, so a thread that waited here returns as
            // soon as another thread has finished.
            lock (this.syncRoot)
            {
                if (initialized) return;
                // Set before the work is done, so a failure later in the block is not retried by
                // the next caller.
                initialized = true;

                this.messageLoggerManager.RotateLoggers();
                this.WriteStartupLogHeader();
            
                // Directories from GetResourceDirectories(true) come first, followed by those
                // passed in or queued through AddResourcePath, and they are added in that order.
                List<DirectoryInfo> resourceDirs = new List<DirectoryInfo>();
                if (this.inProcUseResDirsFromRegistry)
                {
                    try
                    {
                        resourceDirs.AddRange(MessageResourceCollector.GetResourceDirectories(true));
                    }
                    catch (Exception ex)
                    {
                        // preserve the message, that is generated when invalid app configurations are present
                        this.InternalRawSubmit(string.Format("Unknown exception when resolving message resource directories: {0}", ex.Message), Severity.Error, 0);
                    }               
                }

                if (this.resDirs != null)
                {
                    // The overload turns the stored path strings into DirectoryInfo entries.
                    resourceDirs.AddRange(MessageResourceCollector.GetResourceDirectories(this.resDirs));
                }

                foreach (DirectoryInfo directory in resourceDirs)
                {
                    // Called directly, since initialized is already true here and AddResourcePath
                    // would also end up in this method.
                    this.InternalAddResourcePath(directory.FullName);
                }
                this.tracer.TraceMessage("Service startup parameter-> LogFullPath:{0}, MaxLogFileSize:{1}", 
                        this.DefaultLogFile, this.settings.MaxLogFileSize);
                this.tracer.TraceMessage("Init inproc service done.");
            }
        }

        /// <summary>
        /// Loads MessageServiceSettings from the config file next to this assembly, merges the
        /// debug flag and creates the tracer.
        /// </summary>
        private bool InitConfigData()
        {
            this.settings = new MessageServiceSettings();

            // For example, an assembly at bin/X.dll is configured from bin/X.dll.config.
            string configFile = Assembly.GetExecutingAssembly().Location + ".config";
            var loadingResult = ConfigLoader.LoadMappedAppConfig(this.settings, configFile, EnCulture);

            //**command line argument overrides app config setting
            if (this.isDebugging)
            {
                // A true flag from the constructor or remote settings forces debug on, whatever
                // the config file says.
                this.settings.Debug = this.isDebugging;
            }
            else
            {
                // Otherwise the config file decides, and isDebugging takes that value.
                this.isDebugging = this.settings.Debug;
            }

            // The tracer exists only from this point, so no trace call can run before
            // InitConfigData.
            this.tracer = new CustomTraceLogger(this.settings.Debug, "MessageService");
            this.tracer.TraceMessage("Configuration data taken from {0}; Loading succeeded: {1}; All set: {2}", loadingResult.ConfigFile, loadingResult.Loaded, loadingResult.AllSet);

            return loadingResult.Loaded;
        }
        
        public IMessageSerializer MessageSerializer
        {
            get
            {
                // Null until CommonInitialize has run.
                return this.messageSerializer;
            }
        }
        
        public INewMessageFilterRegistrar NewMessageFilterRegistrar
        {
            get
            {
                // The filter chain manager itself acts as the registrar for new-message filters.
                return this.filterManager;
            }
        }

        /// <summary>
        /// Returning null gives the remoted object an unlimited lease, so .NET remoting never
        /// collects it while the process runs.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            return null;
        }
        
        #region IMessageService Members

        public event EventHandler<ServiceEventArgs> ProductConnected
        {
            add { this.productConnected.Event += value; }
            remove { this.productConnected.Event -= value; }
        }

        public event EventHandler<ServiceEventArgs> ProductDisconnected
        {
            add { this.productDisconnected.Event += value; }
            remove { this.productDisconnected.Event -= value; }
        }

        #region Loggers

        /// <summary>
        /// The logger is registered before the in-process final setup, so that setup's startup
        /// header already has it in place.
        /// </summary>
        public void AddMessageLogger(int processId, string productName, CultureInfo language, FileInfo logFile)
        {
            this.messageLoggerManager.AddMessageLogger(processId, language, logFile);
            // In process, the first call here finishes the deferred setup; in remoting mode this
            // does nothing.
            this.CheckInProcFinalInitialization();
        }

        public void AddDefaultMessageLogger(int processId, string productName, CultureInfo language)
        {
            this.messageLoggerManager.AddDefaultLogger(processId, language);
            this.CheckInProcFinalInitialization();
        }

        #endregion

        #region Resources

        /// <summary>
        /// In process, before final setup, the path is only queued. A new list is built so the
        /// caller's enumerable is never modified. For example, with resDirs null and the registry
        /// flag already true, queuing "res" gives ["res"], and final setup loads the registry
        /// directories plus "res".
        /// </summary>
        public void AddResourcePath(string resourcePath)
        {
            if (this.inProcess && !this.initialized)
            {
                var temp = new List<string>();
                if (this.resDirs != null)
                    temp.AddRange(this.resDirs);
                
                temp.Add(resourcePath);

                this.resDirs = temp;

                return;
            }
            
            this.InternalAddResourcePath(resourcePath);            
        }

        #endregion

        #region MsgMapUpdate

        /// <summary>
        /// Both lookups run in one lock. The result code comes from the last lookup made, and the
        /// returned object is the proxy that failed to resolve. For example, if the parent is found
        /// and the child is not, the code is the child's and the object is childMessage.
        /// </summary>
        public ServiceQueryResult AddChildMessage(IProxyMessageInfo message, IProxyMessageInfo childMessage)
        {
            object result = null;
            QueryMessage queryResult;
            lock (this.messageMap.SyncRoot)
            {
                queryResult = this.messageMap.GetMessage(message);
                if (queryResult.QueryResult == QueryResult.Success)
                {
                    IMessage msg = queryResult.Message;
                    queryResult = this.messageMap.GetMessage(childMessage);
                    if (queryResult.QueryResult == QueryResult.Success)
                    {
                        msg.AddChildMessage(queryResult.Message);
                    }
                    else
                    {
                        result = childMessage;
                    }
                }
                else
                {
                    result = message;
                }
            }

            return new ServiceQueryResult(queryResult.QueryResult, result);
        }

        /// <summary>
        /// Only the lookup is locked; the weight is applied outside it. A message that is not an
        /// IMessageRefCount is skipped, but the call still reports the lookup's code.
        /// </summary>
        public ServiceQueryResult ApplyRefWeight(IProxyMessageInfo message)
        {
            QueryMessage queryResult;
            lock (this.messageMap.SyncRoot)
            {
                queryResult = this.messageMap.GetMessage(message);
            }

            if (queryResult.QueryResult == QueryResult.Success)
            {
                IMessageRefCount msgRef = queryResult.Message as IMessageRefCount;
                if (msgRef != null)
                {
                    msgRef.ApplyRefWeight();

                }
            }
            return new ServiceQueryResult(queryResult.QueryResult, null);
        }

        /// <summary>
        /// Children are added to the map with a reference before proxies are built, so a client can
        /// query them afterwards. No children gives an empty list; a failed lookup gives a null
        /// object.
        /// </summary>
        public ServiceQueryResult GetChildMessages(IProxyMessageInfo message)
        {
            QueryMessage queryResult;
            object result = null;
            lock (this.messageMap.SyncRoot)
            {
                queryResult = this.messageMap.GetMessage(message);
                if (queryResult.QueryResult == QueryResult.Success)
                {
                    if (queryResult.Message.Children.Count > 0)
                    {
                        this.messageMap.CheckedAddAndAddRef(queryResult.Message.Children, false);
                        result = new List<IProxyMessageInfo>(ProxyMessageInfoFactory.Create(queryResult.Message.Children));
                    }
                    else
                    {
                        result = new List<IProxyMessageInfo>(0);
                    }
                }
            }
            return new ServiceQueryResult(queryResult.QueryResult, result);
        }
        
        /// <summary>
        /// Lookup happens under the lock, and the help file is read outside it in the requested
        /// language.
        /// </summary>
        public ServiceQueryResult GetHelpFile(IProxyMessageInfo message, CultureInfo language)
        {
            QueryMessage queryResult;
            lock (this.messageMap.SyncRoot)
            {
                queryResult = this.messageMap.GetMessage(message);
            }

            object result = null;
            if (queryResult.QueryResult == QueryResult.Success)
            {
                result = queryResult.Message.GetHelpFile(language);
            }

            return new ServiceQueryResult(queryResult.QueryResult, result);
        }

        /// <summary>
        /// Builds a data DTO from the resolved message outside the lock; on failure the object is
        /// null.
        /// </summary>
        public ServiceQueryResult GetMessageDataInfo(IProxyMessageInfo message)
        {
            QueryMessage queryResult;
            lock (this.messageMap.SyncRoot)
            {
                queryResult = this.messageMap.GetMessage(message);
            }

            object result = null;
            if (queryResult.QueryResult == QueryResult.Success)
            {
                result = MessageDTOAssembler.CreateMessageDataInfo(queryResult.Message);
            }

            return new ServiceQueryResult(queryResult.QueryResult, result);
        }

        /// <summary>
        /// Text is produced outside the lock; preserveLinkParameter is passed straight to the
        /// message.
        /// </summary>
        public ServiceQueryResult GetMessageText(IProxyMessageInfo message, CultureInfo language, bool preserveLinkParameter)
        {
            QueryMessage queryResult;
            lock (this.messageMap.SyncRoot)
            {
                queryResult = this.messageMap.GetMessage(message);
            }

            object result = null;
            if (queryResult.QueryResult == QueryResult.Success)
            {
                result = queryResult.Message.GetMessageText(language, preserveLinkParameter);
            }

            return new ServiceQueryResult(queryResult.QueryResult, result);
        }

        /// <summary>
        /// Any failed item turns the overall code into Part_of_Result; the collection itself
        /// records the outcome of each item.
        /// </summary>
        public ServiceQueryResult GetMessageDataInfos(IEnumerable<IProxyMessageInfo> messages)
        {
            ICollection<QueryMessage> queryMessages;
            lock (this.messageMap.SyncRoot)
            {
                queryMessages = this.messageMap.GetMessages(messages);

            }

            var result = new QueryResultCollection<IMessageDataInfo>(this.messageConverter, queryMessages);
            QueryResult resultCode = result.AllSucceeded ? QueryResult.Success : QueryResult.Part_of_Result;
            return new ServiceQueryResult(resultCode, result);
        }

        public ServiceQueryResult GetMessageInfo(IProxyMessageInfo message, CultureInfo language)
        {
            QueryMessage queryResult;
            lock (this.messageMap.SyncRoot)
            {
                queryResult = this.messageMap.GetMessage(message);
            }

            object result = null;
            if (queryResult.QueryResult == QueryResult.Success)
            {
                result = MessageDTOAssembler.CreateMessageInfo(queryResult.Message, language);
            }

            return new ServiceQueryResult(queryResult.QueryResult, result);
        }

        /// <summary>
        /// The whole call runs under the lock. Parents of resolved messages are added to the map
        /// before conversion, so those parents can be resolved by a later query.
        /// </summary>
        public ServiceQueryResult GetMessageInfos(IEnumerable<IProxyMessageInfo> messages, CultureInfo language)
        {
            ServiceQueryResult result;
            lock (this.messageMap.SyncRoot)
            {
                ICollection<QueryMessage> queryMessages = this.messageMap.GetMessages(messages);

                foreach (QueryMessage item in queryMessages)
                {
                    if (item.QueryResult == QueryResult.Success)
                    {
                        IMessage parent = item.Message.Parent;
                        if (parent != null)
                        {
                            this.messageMap.Add(parent);
                        }
                    }
                }

                var msgColl = new QueryResultCollection<IMessageInfo>(this.messageConverter);
                msgColl.Add(queryMessages, language);
                QueryResult queryResult = msgColl.AllSucceeded ? QueryResult.Success : QueryResult.Part_of_Result;

                result = new ServiceQueryResult(queryResult, msgColl);
            }
            return result;
        }

        /// <summary>
        /// A message without a parent gives the lookup's code, which may be Success, together with
        /// a null object.
        /// </summary>
        public ServiceQueryResult GetParentMessage(IProxyMessageInfo message)
        {
            QueryMessage queryResult;
            object result = null;
            lock (this.messageMap.SyncRoot)
            {
                queryResult = this.messageMap.GetMessage(message);
                if (queryResult.QueryResult == QueryResult.Success)
                {
                    IMessage parent = queryResult.Message.Parent;
                    if (parent != null)
                    {
                        this.messageMap.CheckedAddAndAddRef(parent, false);
                        result = ProxyMessageInfoFactory.Create(parent);
                    }
                }
            }
            return new ServiceQueryResult(queryResult.QueryResult, result);
        }

        /// <summary>
        /// Only the lookup is locked; the default button is set on the message outside the lock.
        /// </summary>
        public ServiceQueryResult SetDefaultButton(IProxyMessageInfo message, DialogResultCode defaultButton)
        {
            QueryMessage queryResult;
            lock (this.messageMap.SyncRoot)
            {
                queryResult = this.messageMap.GetMessage(message);
            }

            if (queryResult.QueryResult == QueryResult.Success)
            {
                queryResult.Message.DefaultButton = defaultButton;
            }

            return new ServiceQueryResult(queryResult.QueryResult, null);
        }

        /// <summary>
        /// Changes the message's data flag outside the lock, after a locked lookup.
        /// </summary>
        public ServiceQueryResult SetInBlackList(IProxyMessageInfo message, bool inBlackList)
        {
            QueryMessage queryResult;
            lock (this.messageMap.SyncRoot)
            {
                queryResult = this.messageMap.GetMessage(message);
            }

            if (queryResult.QueryResult == QueryResult.Success)
            {
                queryResult.Message.Data.InBlackList = inBlackList;
            }

            return new ServiceQueryResult(queryResult.QueryResult, null);
        }

        /// <summary>
        /// With a parent given, the message is added as a child of that parent. With null, it is
        /// removed from its current parent. The code comes from the last lookup, and the object is
        /// the proxy that failed to resolve.
        /// </summary>
        public ServiceQueryResult SetParent(IProxyMessageInfo message, IProxyMessageInfo parent)
        {
            object result = null;
            QueryMessage queryResultTmp;
            lock (this.messageMap.SyncRoot)
            {
                //resolve message
                queryResultTmp = this.messageMap.GetMessage(message);
                if (queryResultTmp.QueryResult == QueryResult.Success)
                {
                    IMessage msg = queryResultTmp.Message;

                    if (parent != null)
                    {
                        //resolve new parent
                        queryResultTmp = this.messageMap.GetMessage(parent);
                        if (queryResultTmp.QueryResult == QueryResult.Success)
                        {
                            IMessage newParent = queryResultTmp.Message;
                            newParent.AddChildMessage(msg);
                        }
                        else
                        {
                            result = parent;
                        }
                    }
                    else
                    {
                        //"unlink" message (might 'create' a new root message)
                        if (msg.Parent != null)
                        {
                            msg.Parent.RemoveChildMessage(msg);
                        }
                    }
                }
                else
                {
                    result = message;
                }
            }
            return new ServiceQueryResult(queryResultTmp.QueryResult, result);
        }

        /// <summary>
        /// Sets the task status on the message's data after a locked lookup.
        /// </summary>
        public ServiceQueryResult SetTaskStatus(IProxyMessageInfo message, TaskStatus taskStatus)
        {
            QueryMessage queryResult;
            lock (this.messageMap.SyncRoot)
            {
                queryResult = this.messageMap.GetMessage(message);
            }

            if (queryResult.QueryResult == QueryResult.Success)
            {
                IMessage msg = queryResult.Message;
                msg.Data.TaskStatus = taskStatus;
            }

            return new ServiceQueryResult(queryResult.QueryResult, null);
        }

        #endregion

        #region Message submission

        /// <summary>
        /// Clients are tracked only in remoting mode; in process this does nothing.
        /// </summary>
        public void RegisterClient(int processId)
        {
            if (!this.inProcess)
            {
                this.clientManager.AddClient(processId);
            }
        }
        /// <summary>
        /// Decrements message reference counter
        /// </summary>
        /// <param name="messages"></param>
        public void ReleaseMessages(IEnumerable<KeyValuePair<IProxyMessageInfo, int>> messages)
        {
            // Queues the process's release counts in the release map, which the remoting setup
            // creates.
            this.releaseMap.Add(messages);
        }

        /// <summary>
        /// Same resolution and result pattern as AddChildMessage. An ArgumentOutOfRangeException
        /// from the removal is swallowed, so the call can still report Success.
        /// </summary>
        public ServiceQueryResult RemoveChildMessage(IProxyMessageInfo message, IProxyMessageInfo childMessage)
        {
            object result = null;            
            QueryMessage queryResult;
            lock (this.messageMap.SyncRoot)
            {
                queryResult = this.messageMap.GetMessage(message);
                if (queryResult.QueryResult == QueryResult.Success)
                {
                    IMessage msg = queryResult.Message;

                    //resolve message and remove it as child message
                    queryResult = this.messageMap.GetMessage(childMessage);
                    if (queryResult.QueryResult == QueryResult.Success)
                    {
                        try
                        {
                            msg.RemoveChildMessage(queryResult.Message);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            //collection is not pertinent
                        }
                    }
                    else
                    {
                        result = childMessage;
                    }
                }
                else
                {
                    result = message;
                }
            }
            return new ServiceQueryResult(queryResult.QueryResult, result);
        }
        
        /// <summary>
        /// A null sequence is ignored. Null items are traced and skipped, and raw items are only
        /// written to the log. Other items become messages under the lock, and the whole batch goes
        /// to the filter chain manager after the lock is released.
        /// </summary>
        public void SubmitMessages(IEnumerable<IMessageDataStorage> messageData, CultureInfo language, bool logging, bool serialize)
        {
            if (messageData == null) return;
            IList<IMessage> newMessages = new List<IMessage>();
            lock (this.messageMap.SyncRoot)
            {
                foreach (IMessageDataStorage item in messageData)
                {
                    if (item == null)
                    {
                        this.tracer.TraceMessage("Unexpected message data null");
                        continue;
                    }

                    var rawData = item as IRawMessageDataStorage;
                    if (rawData == null)
                    {
                        IMessage parent = null;
                        if (item.Parent != null)
                        {
                            // The parent is resolved by Id; if it cannot be resolved, this is
                            // traced and the new message is created without a parent.
                            parent = this.messageMap.GetMessage(item.Parent.Id);
                            if (parent != null)
                            {
                                #region set maximum one virtual root node
                                // A sibling is attached to the parent's parent. If the parent is a
                                // root, a virtual root is created once above it. For example,
                                // submitting B as a sibling of root A creates V with A as its
                                // child and puts B under V; a later sibling C of A finds V and
                                // reuses it.
                                if (item.AsSibling)
                                {
                                    IMessage root = parent.Parent;
                                    if (root == null)
                                    {
                                        //create a new virtual parent message in order to build message tree.
                                        root = this.messageFactory.CreateVirtualMessage();
                                        root.AddChildMessage(parent);
                                        if (serialize)
                                        {
                                            // The old parent is serialized again because it now
                                            // sits under the new virtual root.
                                            this.messageSerializer.SerializeMessage(parent);
                                        }
                                    }
                                    parent = root;
                                }
                                #endregion
                            }
                            else
                            {
                                this.tracer.TraceMessage("Fail SubmitMessages get parent {0}", item.Parent.Id);
                            }
                        }

                        IMessage newMessage = this.CreateAndLogMessage(item, parent, logging, serialize);
                        // A stub receives the configured reference weight and is put into the map,
                        // which makes it resolvable by later proxy queries.
                        if (item.CreateStub)
                        {
                            (newMessage as IMessageRefCount).ApplyRefWeight(MessageServiceConfiguration.MessageRefWeight);
                            this.messageMap.Add(newMessage);
                        }
                        newMessages.Add(newMessage);
                    }
                    else
                    {
                        this.SubmitRawMessage(rawData, logging);
                    }
                }
            }
            // Filters run outside the map lock, on the messages created in this call.
            this.filterManager.AddMessages(newMessages, language);
        }

        /// <summary>
        /// Single-message form of SubmitMessages; an unresolved parent is not traced here, and
        /// filters also run outside the lock.
        /// </summary>
        public void SubmitMessage(IMessageDataStorage messageData, CultureInfo language, bool logging, bool serialize)
        {
            if (messageData == null) return;
            var rawData = messageData as IRawMessageDataStorage;
            if (rawData == null)
            {
                IMessage newMessage;
                IMessage parent = null;
                lock (this.messageMap.SyncRoot)
                {
                    if (messageData.Parent != null)
                    {
                        parent = this.messageMap.GetMessage(messageData.Parent.Id);
                        if (parent != null)
                        {
                            if (messageData.AsSibling)
                            {
                                #region set max one virtual root node

                                IMessage root = parent.Parent;
                                if (root == null)
                                {
                                    //create a new virtual parent message in order to build message tree.
                                    root = this.messageFactory.CreateVirtualMessage();
                                    root.AddChildMessage(parent);
                                    if (serialize)
                                    {
                                        this.messageSerializer.SerializeMessage(parent);
                                    }
                                }
                                parent = root;
                                #endregion
                            }
                        }
                    }
                    // Creation, logging and serialization happen inside the lock, so a new virtual
                    // root and its children are built under that same lock.
                    newMessage = this.CreateAndLogMessage(messageData, parent, logging, serialize);
                    if (messageData.CreateStub)
                    {
                        // As in SubmitMessages, the stub's reference weight is applied before it is
                        // added.
                        (newMessage as IMessageRefCount).ApplyRefWeight(MessageServiceConfiguration.MessageRefWeight);
                        this.messageMap.Add(newMessage);
                    }
                }
                this.filterManager.AddMessage(newMessage, language);
            }
            else
            {
                this.SubmitRawMessage(rawData, logging);
            }
        }

        /// <summary>
        /// Finishes the deferred setup first and throws on null arguments rather than ignoring
        /// them. The parent comes directly from the in-process proxy, with no map lookup or lock,
        /// and no stub is stored. It returns null for raw messages.
        /// </summary>
        public IMessage InProcSubmitMessage(IMessageDataStorage messageData, CultureInfo language, bool logging, bool serialize)
        {
            this.InProcessFinalInitialization();

            if (messageData == null)
            {
                throw new ArgumentNullException("messageData");
            }
            if (language == null)
            {
                throw new ArgumentNullException("language");
            }

            IMessage result = null;

            var rawData = messageData as IRawMessageDataStorage;
            if (rawData == null)
            {
                IMessage parent = null;

                var parentProxy = messageData.Parent as IProxyMessageInfoInProc;
                if (parentProxy != null && parentProxy.Message != null)
                {
                    parent = parentProxy.Message;

                    if (messageData.AsSibling)
                    {
                        #region set max one virtual root node

                        IMessage root = parent.Parent;
                        if (root == null)
                        {
                            root = this.messageFactory.CreateVirtualMessage();
                            root.AddChildMessage(parent);
                            if (serialize)
                            {
                                this.messageSerializer.SerializeMessage(parent);
                            }
                        }
                        parent = root;
                        #endregion
                    }
                }

                // The created message is returned to the in-process caller after it has been
                // passed to the filters.
                result = this.CreateAndLogMessage(messageData, parent, logging, serialize);
                this.filterManager.AddMessage(result, language);
            }
            else
            {
                this.SubmitRawMessage(rawData, logging);
            }
            return result;
        }

        /// <summary>
        /// Only non-virtual messages are logged; virtual ones are built without a logger call but
        /// are still serialized when asked.
        /// </summary>
        private IMessage CreateAndLogMessage(IMessageDataStorage messageData, IMessage parent, bool logging, bool serialize)
        {
            IMessage newMessage;
            if (!messageData.IsVirtual)
            {
                newMessage = this.messageFactory.CreateMessage(messageData, parent);
                if (logging)
                {
                    this.messageLoggerManager.LogMessage(newMessage);
                }
            }
            else
            {
                newMessage = this.messageFactory.CreateVirtualMessage(messageData);
            }
            if (serialize)
            {
                this.messageSerializer.SerializeMessage(newMessage);
            }
            return newMessage;
        }

        #endregion

        /// <summary>
        /// Loggers belonging to the process are removed in both modes; the client record is removed
        /// only in remoting mode.
        /// </summary>
        public void UnregisterClient(int processId)
        {
            if (!this.inProcess)
            {
                this.clientManager.RemoveClient(processId);
            }
            this.messageLoggerManager.RemoveLoggers(processId);
        }

        /// <summary>
        /// With a null functor no lookup is made and the code is Part_of_Result. Otherwise the
        /// functor runs outside the lock, and only after a successful lookup.
        /// </summary>
        public ServiceQueryResult UpdateMessageData(IProxyMessageInfo message, VoidFunctor<IMessage, object> updateFunc, object newValue)
        {
            QueryResult resultCode = QueryResult.Part_of_Result;
            if (updateFunc != null)
            {
                QueryMessage queryResult;
                lock (this.messageMap.SyncRoot)
                {
                    queryResult = this.messageMap.GetMessage(message);
                }
                resultCode = queryResult.QueryResult;
                if (resultCode == QueryResult.Success)
                {
                    var msg = queryResult.Message;
                    if (msg != null)
                    {
                        updateFunc(msg, newValue);
                    }
                }
            }
            return new ServiceQueryResult(resultCode, null);
        }

        /// <summary>
        /// Writes a header into the logger and raises the event ProductConnected. <br>
        /// Called by client (through remoting).</br> <br>
        /// !!! DO not call from within MessageHandler itself !!!</br>
        /// </summary>
        /// <param name="productname"></param>
        /// <param name="productDescription"></param>
        /// <param name="processId"></param>
        public void WriteProductHeader(string productname, string productDescription, int processId)
        {
            // In process this finishes setup first, so the startup header lands before the product
            // header.
            this.CheckInProcFinalInitialization();
            this.messageLoggerManager.WriteProductHeader(productname, productDescription, processId);
            this.productConnected.Fire(null, new ServiceEventArgs(productname, processId));
        }

        /// <summary>
        /// Writes a footer into the logger and raises the event ProductDisconnected <br>
        /// Called by client (through remoting).</br> <br>
        /// !!! DO not call from within MessageHandler itself !!!</br>
        /// </summary>
        /// <param name="productname"></param>
        /// <param name="productDescription"></param>
        /// <param name="processId"></param>
        public void WriteProductTerminator(string productname, string productDescription, int processId)
        {
            // Unlike the header call, this one does not trigger the in-process setup.
            this.messageLoggerManager.WriteProductTerminator(productname, productDescription, processId);
            this.productDisconnected.Fire(null, new ServiceEventArgs(productname, processId));
        }

        public bool IsAlive()
        {
            // Always returns true; a successful call is what shows that the service can be
            // reached.
            return true;
        }

        /// <summary>
        /// Refreshes the lifetime of the caller.
        /// The tracking object will be disconected, if there is no refresh call 
        /// within the LeaseTime.
        /// </summary>
        /// <param name="processID"></param>
        public void KeepAlive(int processID)
        {
            // Renews the caller's entry in the client manager; in process this does nothing.
            if (!this.inProcess)
            {
                this.clientManager.KeepAlive(processID);
            }
        }

        /// <summary>
        /// Indicates if debug messages should be logged. Depends on the setting from the application configuration file.
        /// </summary>
        public bool IsDebugging
        {
            get { return this.isDebugging; }
            set { this.isDebugging = value; }
        }

        /// <summary>
        /// Returns the file name of the default log file.
        /// </summary>
        public string DefaultLogFile
        {
            // Needs the logger manager, so it is only valid after initialization; the setter
            // ignores the value it is given.
            get { return this.messageLoggerManager.DefaultLogFile; }
            set { }
        }

        /// <summary>
        /// Clears the log file. This could result in a loss of messages if the 
        /// MessageServiceClient object or MessageHandlerProduct object is not aware of 
        /// this action.
        /// </summary>
        public void ClearLogFile()
        {
            this.messageLoggerManager.ClearLogFile();
        }
        #endregion

        #region IMessageUpdateListener Members
        
        /// <summary>
        /// Subscribes the handler to each resolved message. Only Error lookups are collected and
        /// turn the overall code into Error; other failed lookups are neither subscribed nor
        /// reported.
        /// </summary>
        public ServiceQueryResult RegisterNewSubMessageEvents(IEnumerable<IProxyMessageInfo> messages, EventHandler<MessageEventArgs> evtHandler)
        {
            var queryMessages = new List<QueryMessage>();
            bool success = true;
            lock (this.messageMap.SyncRoot)
            {
                foreach (var item in messages)
                {
                    QueryMessage queryMessage = this.messageMap.GetMessage(item);
                    if (queryMessage.QueryResult == QueryResult.Success)
                    {
                        queryMessage.Message.NewSubMessage += evtHandler;
                    }
                    else if(queryMessage.QueryResult == QueryResult.Error)
                    {
                        success = false;
                        queryMessages.Add(queryMessage);
                    }
                }
            }

            QueryResult queryResult = success ? QueryResult.Success : QueryResult.Error;
            var result = new ServiceQueryResult(queryResult, queryMessages);

            return result;
        }

        /// <summary>
        /// Lookups that fail are only traced; no result is returned to the caller.
        /// </summary>
        public void UnregisterNewSubMessageEvents(IEnumerable<IProxyMessageInfo> messages, EventHandler<MessageEventArgs> evtHandler)
        {
            lock (this.messageMap.SyncRoot)
            {
                foreach (IProxyMessageInfo item in messages)
                {
                    QueryMessage queryMessage = this.messageMap.GetMessage(item);
                    if (queryMessage.QueryResult == QueryResult.Success)
                    {
                        queryMessage.Message.NewSubMessage -= evtHandler;
                    }
                    else
                    {
                        this.tracer.TraceMessage("UnregisterNewSubMessage: {0}", queryMessage.QueryResult);
                    }
                }
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Writes the log header at startup.
        /// </summary>
        private void WriteStartupLogHeader()
        {
            // The header consists of the header line, "MessageHandler", a local timestamp such as
            // 2000/01/31 14:05:09, the process id in parentheses, and a closing header line.
            var logMessage = new StringBuilder();
            logMessage.Append(MessageLogger.HeaderLine);
            logMessage.AppendLine();
            logMessage.Append("MessageHandler");
            logMessage.AppendLine();
            logMessage.AppendFormat(EnCulture, "{0:yyyy/MM/dd HH:mm:ss}", DateTime.Now);
            logMessage.AppendLine();
            logMessage.AppendFormat("({0})", this.processId);
            logMessage.AppendLine();
            logMessage.Append(MessageLogger.HeaderLine);
            logMessage.AppendLine();

            // In process this call goes back into InProcessFinalInitialization; the lock is
            // reentrant and initialized is already true, so it returns at once.
            this.AddDefaultMessageLogger(this.processId, "MessageHandler", EnCulture);

            this.messageLoggerManager.LogPlainMessageEx(logMessage.ToString(), this.processId);
        }

        /// <summary>
        /// Writes technical infos using the message handler logging feature.
        /// </summary>
        /// <param name="messageText"></param>
        /// <param name="severity"></param>
        /// <param name="messageCode"></param>
        internal void InternalRawSubmit(string messageText, Severity severity, int messageCode)
        {
            // For example, Error, 14:05:09, text "x", code 255 and thread 7 give "MessageHandler
            // MessageHandler:\tError\t14:05:09\t0,0:x (0xFF,7)".
            const string logLineFormat = "{0} {1}:\t{2}\t{3}\t{4},{5}:{6} (0x{7:X},{8})";

            //date in different culture
            string dt = DateTime.Now.ToString("HH:mm:ss", DeCulture);

            //logging in yet another culture and our constant structure
            string logLine = string.Format(logLineFormat, "MessageHandler", "MessageHandler", severity, dt, 0, 0, messageText, messageCode, Thread.CurrentThread.ManagedThreadId);

            this.messageLoggerManager.LogPlainMessageEx(logLine, this.processId);
        }

        /// <summary>
        /// Raw data never becomes a message; with logging off, nothing at all happens to it.
        /// </summary>
        private void SubmitRawMessage(IRawMessageDataStorage messageData, bool logging)
        {
            if (logging)
            {
                this.messageLoggerManager.LogPlainMessage(messageData.Text, messageData.Language, messageData.Data.ProcessId);
            }
        }
        
        /// <summary>
        /// Reports from the resource container become log lines. Added resources are logged only in
        /// debug mode, and a skipped smaller version is a Warning. Other states default to Error,
        /// and a state with no case leaves the text empty, so nothing is logged.
        /// </summary>
        private void RessourceStateHandler(ITextResourceInfo resInfo, ResourceStateType resState)
        {
            string logMessage = string.Empty;
            Severity sev = Severity.Error;

            switch (resState)
            {
                case ResourceStateType.Resource_Added:
                    if (IsDebugging)
                    {
                        logMessage = string.Format(ResourceFileAdded, resInfo.ToString());
                        sev = Severity.Information;
                    }
                    break;
                case ResourceStateType.Smaller_Version_Skip:
                    logMessage = string.Format(SkippedSmallerVersion, resInfo.ToString());
                    sev = Severity.Warning;
                    break;
                case ResourceStateType.Resource_Invalid:
                case ResourceStateType.Resource_Deleted:
                    logMessage = string.Format(InvalidResourceFile, resInfo.Path);
                    break;
                case ResourceStateType.Resource_Help_File_Missing:
                    logMessage = string.Format(InvalidHelpFileInfo, resInfo.Path);
                    break;
                case ResourceStateType.Resource_Language_Missing:
                    logMessage = string.Format(InvalidLanguageInfo, resInfo.Path);
                    break;
                case ResourceStateType.Resource_MainNumber_Missing:
                    logMessage = string.Format(InvalidMainModuleNumber, resInfo.Path);
                    break;
                case ResourceStateType.Resource_Path_Not_Accessible:
                    logMessage = string.Format(InvalidResourcePath, resInfo.Path);
                    break;
                case ResourceStateType.Resource_SubNumber_Missing:
                    logMessage = string.Format(InvalidSubModuleNumber, resInfo.Path);
                    break;
                case ResourceStateType.Resource_Version_Missing:
                    logMessage = string.Format(InvalidVersionInfo, resInfo.Path);
                    break;
                case ResourceStateType.Resource_Default_Language_Missing:
                    logMessage = string.Format(MissingDefaultLanguageFile, resInfo.Path);
                    break;
                case ResourceStateType.Parse_Error_Unknown:
                    logMessage = string.Format(UnknownResourceParseError, resInfo.Path);
                    break;
            }
            if (!string.IsNullOrEmpty(logMessage))
            {
                this.InternalRawSubmit(logMessage, sev, 0);
            }
        }

        private void CheckInProcFinalInitialization()
        {
            // Not skipped on the flag alone, so a call waits while another thread initializes.
            if (this.inProcess)
            {
                this.InProcessFinalInitialization();
            }
        }

        /// <summary>
        /// Only the top directory is searched. A failure is logged as an Error under the
        /// invalid-path text; on success no log line is written.
        /// </summary>
        private void InternalAddResourcePath(string resourcePath)
        {
            string logMessage;
            var sev = Severity.Warning;

            try
            {
                this.textResourceContainer.AddResourcePath(resourcePath, SearchOption.TopDirectoryOnly);
                logMessage = string.Format(ResourcePathAdded, resourcePath);
            }
            catch (Exception)
            {
                logMessage = string.Format(InvalidResourcePath, resourcePath);
                sev = Severity.Error;
                this.InternalRawSubmit(logMessage, sev, 0);
            }
        }

        #region EventHandling

        /// <summary>
        /// Pending releases are processed before the map is cleared, so queued counts are applied
        /// to messages that still exist.
        /// </summary>
        private void clientManager_LastClientRemoved(object sender, EventArgs e)
        {
            this.releaseMap.ForceProcess();
            this.CleanUp();            
        }

        /// <summary>
        /// Called when the first client registers; it rotates the log files with false, whereas
        /// startup uses true.
        /// </summary>
        private void clientManager_FirstClientRegistered(object sender, EventArgs e)
        {
            this.messageLoggerManager.RotateLogfiles(false);
        }
        #endregion
        
        /// <summary>
        /// Cleans up the message service state
        /// </summary>
        private void CleanUp()
        {
            // Only remoting mode owns a map and per-client loggers to clear; filters are
            // unregistered in both modes.
            if (!this.inProcess)
            {
                lock (this.messageMap.SyncRoot) 
                {
                    this.tracer.TraceMessage("CleanUp; MessageMap count before cleanup: {0}", this.messageMap.Count);
                    this.messageMap.Clear();
                }
                this.messageLoggerManager.RemoveAllLoggers();
            }
            this.filterManager.UnregisterAllFilters();
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Follows the dispose pattern; finalization is suppressed once the managed resources are
        /// released.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (this.disposed) return;

            if (disposing)
            {
                try
                {
                    // Marked before teardown starts, so a failure midway still counts as disposed;
                    // exceptions are traced and not rethrown.
                    this.disposed = true;
                    // The client manager and release map are disposed before CleanUp, followed by
                    // the filters, loggers and serializer.
                    if (!this.inProcess)
                    {
                        if (this.clientManager != null)
                        {
                            this.clientManager.Dispose();
                            this.clientManager = null;
                        }
                        if (this.releaseMap != null)
                        {
                            this.releaseMap.Dispose();
                            this.releaseMap = null;
                        }
                    }

                    this.CleanUp();
                    if (this.filterManager != null)
                    {
                        this.filterManager.Dispose();
                        this.filterManager = null;
                    }
                    if (this.messageLoggerManager != null)
                    {
                        this.messageLoggerManager.Dispose();
                        this.messageLoggerManager = null;
                    }
                    if (this.messageSerializer != null)
                    {
                        this.messageSerializer.Dispose();
                        this.messageSerializer = null;
                    }
                }
                catch (Exception exception)
                {
                    this.tracer.TraceMessage("Exception while disposing MessageService: {0}", exception.ToString());
                }
            }
        }

        #endregion

        /// <summary>
        /// Backing field for RemoteSettings, created on first access.
        /// </summary>
        private MessageServiceRemoteSettings remoteSettings;
        /// <summary>
        /// Filled by InitConfigData and read for MaxLogFileSize and Debug.
        /// </summary>
        private MessageServiceSettings settings;
        private bool isDebugging;
        /// <summary>
        /// In-process resource directories, taken from InitializeInProc and extended by
        /// AddResourcePath until final setup.
        /// </summary>
        private IEnumerable<string> resDirs;
        /// <summary>
        /// Guards only InProcessFinalInitialization; message queries use the map's own SyncRoot.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// If the message service is used in process, and no directories were specified as file location,
        /// this will use the registry entry item.
        /// </summary>
        private bool inProcUseResDirsFromRegistry = false;
    }
}
