/*
 * Publishes XPO data stores over .NET Remoting, as set up in code or in an XML config file.
 * PublicationManager reads Publication entries from the XML. Each Publication gets a data store
 * from its ISource and wraps it in chain links sorted by ChainPosition. It then hands the
 * outermost wrapper to its ITarget, which for RemotingTarget means registering channels and
 * marshalling a forwarding RemotableClass under a service name. UnPublish undoes these steps in
 * reverse: the target disconnects, the links unwrap from outermost inward, and the channels are
 * unregistered; isPublished flags make repeated Publish or UnPublish calls return early.
 */
#region Using directives
using System;
using System.Collections.Generic;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.Xml;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.IO;
#endregion

namespace XPOPublication {
    /// <summary>
    /// Default strategy used by RemotingTarget when none is set: the marshalled object is a
    /// RemotableClass around the source, and finalizing it does nothing.
    /// </summary>
    public class DefaultRemotableClassCreation:IRemotableClassCreation {
        public DefaultRemotableClassCreation() { }
        MarshalByRefObject IRemotableClassCreation.CreateRemotableClass(IDataStore source) {
            return new RemotableClass(source);
        }
        void IRemotableClassCreation.FinalizeRemotableClass(MarshalByRefObject obj) { }
    }

    /// <summary>
    /// Raised while reading the XML config when the root element is wrong or a publication lacks
    /// its source or target; the protected constructor lets the exception be deserialized.
    /// </summary>
    [Serializable]
    public class ConfigFileFormatException: Exception {
        public ConfigFileFormatException() { }
        public ConfigFileFormatException(string message) : base(message) { }
        public ConfigFileFormatException(string message, Exception innerException) : base(message, innerException) { }
        protected ConfigFileFormatException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Turns a target URI string into an ITarget by asking each registered creator in registration
    /// order; the first non-null result wins.
    /// </summary>
    public static class TargetFactory {
        /// <summary>
        /// The static constructor runs before any registration from outside, so
        /// RemotingTarget.TryCreateTarget is always asked first and later creators only see URIs
        /// its regex rejects.
        /// </summary>
        static TargetFactory() {
            RegisterTargetCreator(new TryCreateTargetDelegate(RemotingTarget.TryCreateTarget));
        }

        static List<TryCreateTargetDelegate> tryCreateTargetDelegates=new List<TryCreateTargetDelegate>();
        public delegate ITarget TryCreateTargetDelegate(string targetURI);
        public static void RegisterTargetCreator(TryCreateTargetDelegate tryCreateTargetDelegate) { tryCreateTargetDelegates.Add(tryCreateTargetDelegate); }
        public static ITarget CreateTarget(string targetURI) {
            foreach(TryCreateTargetDelegate tryCreateTargetDelegate in tryCreateTargetDelegates) {
                ITarget result=tryCreateTargetDelegate(targetURI);
                if (result!=null)
                    return result;
            }
            // Reached when the list is empty or every creator returned null for the URI.
            throw new ArgumentException("No registered target creator for target URI: "+targetURI);
        }
    }

    /// <summary>
    /// Object handed to Remoting clients: every IDataStore member forwards to sourceDataStore and
    /// every ICacheToCacheCommunicationCore member forwards to sourceCachedDataStore, with
    /// arguments passed through unchanged.
    /// </summary>
    public class RemotableClass:MarshalByRefObject,ICachedDataStore,ICacheToCacheCommunicationCore,IDataStore {
        DevExpress.Xpo.DB.IDataStore sourceDataStore;
        ICacheToCacheCommunicationCore sourceCachedDataStore;
        public RemotableClass(DevExpress.Xpo.DB.IDataStore sourceDataStore) {
            this.sourceDataStore=sourceDataStore;
            // The as-cast yields null when the source store does not implement the cache
            // interface, so the cache-to-cache members require a source that does.
            sourceCachedDataStore=sourceDataStore as ICacheToCacheCommunicationCore;
        }
        public DevExpress.Xpo.DB.IDataStore SourceDataStore { get { return sourceDataStore; } }
        public ICacheToCacheCommunicationCore SourceCachedDataStore { get { return sourceCachedDataStore; } }
        /// <summary>
        /// Returning null gives the object an unlimited Remoting lease, so it is not collected
        /// while published and stays reachable until RemotingTarget.UnPublish disconnects it.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }
        AutoCreateOption IDataStore.AutoCreateOption { get { return sourceDataStore.AutoCreateOption; } }
        ModificationResult IDataStore.ModifyData(params ModificationStatement[] dmlStatements) { return sourceDataStore.ModifyData(dmlStatements); }
        SelectedData IDataStore.SelectData(params SelectStatement[] selects) { return sourceDataStore.SelectData(selects); }
        UpdateSchemaResult IDataStore.UpdateSchema(bool dontCreateIfFirstTableNotExist, params DBTable[] tables) { return sourceDataStore.UpdateSchema(dontCreateIfFirstTableNotExist, tables); }
        DevExpress.Xpo.DB.Helpers.DataCacheModificationResult ICacheToCacheCommunicationCore.ModifyData(DevExpress.Xpo.DB.Helpers.DataCacheCookie cookie, ModificationStatement[] dmlStatements) { return sourceCachedDataStore.ModifyData(cookie, dmlStatements); }
        DevExpress.Xpo.DB.Helpers.DataCacheResult ICacheToCacheCommunicationCore.NotifyDirtyTables(DevExpress.Xpo.DB.Helpers.DataCacheCookie cookie, params string[] dirtyTablesNames) { return sourceCachedDataStore.NotifyDirtyTables(cookie, dirtyTablesNames); }
        DevExpress.Xpo.DB.Helpers.DataCacheResult ICacheToCacheCommunicationCore.ProcessCookie(DevExpress.Xpo.DB.Helpers.DataCacheCookie cookie) { return sourceCachedDataStore.ProcessCookie(cookie); }
        DevExpress.Xpo.DB.Helpers.DataCacheSelectDataResult ICacheToCacheCommunicationCore.SelectData(DevExpress.Xpo.DB.Helpers.DataCacheCookie cookie, SelectStatement[] selects) { return sourceCachedDataStore.SelectData(cookie, selects); }
        DevExpress.Xpo.DB.Helpers.DataCacheUpdateSchemaResult ICacheToCacheCommunicationCore.UpdateSchema(DevExpress.Xpo.DB.Helpers.DataCacheCookie cookie, DBTable[] tables, bool dontCreateIfFirstTableNotExist) { return sourceCachedDataStore.UpdateSchema(cookie, tables, dontCreateIfFirstTableNotExist); }
    }

    public class PublicationManager {
        List<Publication> publications;
        public PublicationManager() {
            publications=new List<Publication>();
        }

        /// <summary>
        /// Setting XmlResolver to null before Load keeps the document from fetching external
        /// resources it references.
        /// </summary>
        public static PublicationManager FromXml(string configFileName) {
            XmlDocument doc=new XmlDocument();
            doc.XmlResolver=null;
            doc.Load(configFileName);
            return FromXml(doc);
        }
        public static PublicationManager FromXml(XmlDocument doc) {
            // The root element name is compared exactly and is case-sensitive.
            if (doc.DocumentElement.Name!="XPOPublication")
                throw new ConfigFileFormatException("The root element of the config file must be 'XPOPublication'.");
            PublicationManager result=new PublicationManager();
            // Only direct Publication children of the root are read; Publication.FromXml throws
            // ConfigFileFormatException for an entry without a source or target, which aborts the
            // whole load.
            foreach(XmlNode node in doc.DocumentElement.SelectNodes("./Publication")) {
                Publication publication=Publication.FromXml(node);
                if (publication!=null)
                    result.Publications.Add(publication);
            }
            return result;
        }
        
        public List<Publication> Publications { get { return publications; } }

        TraceSwitch traceSwitch;
        /// <summary>
        /// Created on first use with switch name XPOPublication and default level 2 (Warning), so
        /// TraceVerbose checks stay false unless configuration raises the level for that switch
        /// name.
        /// </summary>
        public TraceSwitch TraceSwitch {
            get {
                if(traceSwitch==null)
                    traceSwitch=new TraceSwitch("XPOPublication","","2");
                return traceSwitch;
            }
        }

        bool isPublished;
        /// <summary>
        /// Publishes entries in list order; if one throws, isPublished stays false, and the entries
        /// already published stay published and only log a warning when Publish is called again.
        /// </summary>
        public void Publish() {
            if(isPublished) {
                Trace.TraceWarning("Publication manager is already published.");
                return;
            }
            // Plural choice example: a count of 1 gives "1 entry", while 0 or 3 give "0 entries"
            // or "3 entries".
            Trace.TraceInformation("Starting publication of "+Publications.Count+" entr"+((Publications.Count>1)?"ies":"y")+".");
            Trace.Indent();
            foreach(Publication publication in Publications)
                publication.Publish();
            isPublished=true;
            Trace.Unindent();
            Trace.TraceInformation("Finishing publication.");
        }
        public bool IsPublished { get { return isPublished; } }
        /// <summary>
        /// No-op unless a full Publish completed; afterwards each publication is unpublished in
        /// list order.
        /// </summary>
        public void UnPublish() {
            if(!isPublished)
                return;
            foreach(Publication publication in Publications)
                publication.UnPublish();
            isPublished=false;
        }
    }
    public class RemotingTarget:ITarget {
        public static Regex uriRegex=new Regex(@"(?<protocol>http|tcp|ipc)://(?<pipeName>[^/]+?)(:(?<port>\d+))?/(?<serviceName>.+)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
        /// <summary>
        /// Returns null for strings the regex does not match, so TargetFactory moves on to the next
        /// creator.
        /// </summary>
        public static ITarget TryCreateTarget(string targetURI) {
            Match m=uriRegex.Match(targetURI);
            if(m.Success) {
                RemotingTarget target=new RemotingTarget();
                // http and tcp need the port group, because an empty group value makes Int32.Parse
                // throw FormatException. ipc uses the host part as the pipe name and ignores any
                // port. All three are created with ensureSecurity false.
                switch(m.Groups["protocol"].Value.ToLowerInvariant()) {
                    case "http":
                        target.Channels.Add(new HTTPTargetChannel(Int32.Parse(m.Groups["port"].Value),false));
                        break;
                    case "tcp":
                        target.Channels.Add(new TCPTargetChannel(Int32.Parse(m.Groups["port"].Value),false));
                        break;
                    case "ipc":
                        target.Channels.Add(new IPCTargetChannel(m.Groups["pipeName"].Value,false));
                        break;
                }
                target.serviceName=m.Groups["serviceName"].Value;
                return target;
            } else return null;
        }
        List<IRemotingTargetChannel> channels;
        public RemotingTarget() {
            channels=new List<IRemotingTargetChannel>();
        }

        string serviceName;
        public RemotingTarget(string serviceName):this() {
            this.serviceName=serviceName;
        }
        public List<IRemotingTargetChannel> Channels { get { return channels; } set { channels=value; } }
        public string ServiceName { get { return serviceName; } set { serviceName=value; } }
        IRemotableClassCreation remotableClassCreation;
        public IRemotableClassCreation RemotableClassCreation { get { return remotableClassCreation; } set { remotableClassCreation=value; } }
        TraceSwitch traceSwitch;
        public TraceSwitch TraceSwitch {
            get {
                if(traceSwitch==null)
                    traceSwitch=new TraceSwitch("XPOPublication","","2");
                return traceSwitch;
            }
        }

        MarshalByRefObject marshalledObject;
        ObjRef objRef;
        bool isPublished;
        /// <summary>
        /// Order matters: channels are registered before the object is marshalled, and the creation
        /// strategy defaults to DefaultRemotableClassCreation so UnPublish can always call
        /// FinalizeRemotableClass on it.
        /// </summary>
        void ITarget.Publish(IDataStore source) {
            if(isPublished) {
                Trace.TraceWarning("Remoting target '"+ServiceName+"' is already published.");
                return;
            }
            Trace.TraceInformation("Starting publication of Remoting target '"+ServiceName+"'.");
            Trace.Indent();
            foreach(IRemotingTargetChannel channel in channels)
                channel.Register();
            if (remotableClassCreation==null)
                remotableClassCreation=new DefaultRemotableClassCreation();
            if(TraceSwitch.TraceVerbose)
                Trace.TraceInformation("Remotable class creation strategy is of type "+remotableClassCreation.GetType().Name);
            marshalledObject=remotableClassCreation.CreateRemotableClass(source);
            // Registers the object with Remoting under serviceName so clients reach it at that URI
            // on the registered channels.
            objRef=RemotingServices.Marshal(marshalledObject,serviceName);
            if(TraceSwitch.TraceVerbose)
                Trace.TraceInformation("Marshalled object is of type "+marshalledObject.GetType().Name);

            isPublished=true;
            Trace.Unindent();
            Trace.TraceInformation("Finishing publication of Remoting target '"+ServiceName+"'.");
        }
        public bool IsPublished { get { return isPublished; } }
        /// <summary>
        /// The object is disconnected before the strategy finalizes it, so no new remote calls
        /// arrive during finalization; channels are released last, mirroring Publish.
        /// </summary>
        void ITarget.UnPublish() {
            if(!isPublished)
                return;

            RemotingServices.Disconnect(marshalledObject);
            objRef=null;
            remotableClassCreation.FinalizeRemotableClass(marshalledObject);
            marshalledObject=null;
            foreach(IRemotingTargetChannel channel in channels)
                channel.Unregister();
            isPublished=false;
        }
    }
    /// <summary>
    /// Chain link that wraps a store in a DataStoreLogger writing to FileName; File.CreateText
    /// creates the file or overwrites an existing one each time the chain is built.
    /// </summary>
    public class FileLoggerLink:IChainLink {
        int chainPosition;
        public int ChainPosition { get { return chainPosition; } set { chainPosition=value; } }
        string fileName;
        public FileLoggerLink() {
        }
        public FileLoggerLink(int chainPosition,string fileName) {
            this.chainPosition=chainPosition;
            this.fileName=fileName;
        }
        public string FileName { get { return fileName; } set { fileName=value; } }
        #region IChainLink Members

        /// <summary>
        /// The interface exposes the position read-only; the public property allows it to be set,
        /// for example by config loading.
        /// </summary>
        int IChainLink.ChainPosition {
            get { return ChainPosition; }
        }
        IDataStore IChainLink.WrapDataStore(IDataStore sourceDataStore) {
            return new DataStoreLogger(sourceDataStore,File.CreateText(FileName));
        }
        /// <summary>
        /// Closes the log writer and returns the nested store; a store that is not a
        /// DataStoreLogger is returned unchanged, so unwrapping a chain this link did not wrap is
        /// harmless.
        /// </summary>
        IDataStore IChainLink.UnwrapDataStore(IDataStore chain) {
            DataStoreLogger logger=chain as DataStoreLogger;
            if(logger!=null) {
                logger.LogWriter.Close();
                return logger.NestedDataStore;
            } else
                return chain;
        }

        #endregion
    }

    /// <summary>
    /// Ties one source to one target through an optional list of chain links, and records the built
    /// chain so the same wrappers can be dissolved on UnPublish.
    /// </summary>
    public class Publication {
        string name;
        public string Name { get { return name; } set { name=value; } }
        ITarget target;
        public ITarget Target { get { return target; } set { target=value; } }
        ISource source;
        public ISource Source { get { return source; } set { source=value; } }
        List<IChainLink> links;
        public List<IChainLink> Links { get { return links; } set { links=value; } }
        TraceSwitch traceSwitch;
        public TraceSwitch TraceSwitch {
            get {
                if(traceSwitch==null)
                    traceSwitch=new TraceSwitch("XPOPublication","","2");
                return traceSwitch;
            }
        }
        IDataStore publishedChain;
        bool isPublished;
        public Publication() {
            links=new List<IChainLink>();
        }
        public Publication(string name):this() {
            this.name=name;
        }
        /// <summary>
        /// Attributes take precedence over child blocks: SourceConnectionString is used before a
        /// Source element, and Target before a Target element. A missing Name attribute leaves the
        /// name null.
        /// </summary>
        public static Publication FromXml(XmlNode node) {
            Publication publication=new Publication();
            XmlAttribute attribute=node.Attributes["Name"];
            if(attribute!=null)
                publication.name=attribute.Value;

            XmlAttribute sourceConnectionString=node.Attributes["SourceConnectionString"];
            if (sourceConnectionString != null) {
                XmlAttribute sourceAutoCreateOption=node.Attributes["SourceAutoCreateOption"];
                AutoCreateOption autoCreateOption=AutoCreateOption.None;
                if (sourceAutoCreateOption!=null)
                    autoCreateOption=(AutoCreateOption)Enum.Parse(typeof(AutoCreateOption),sourceAutoCreateOption.Value);
                publication.source = new ConnectionStringSource(sourceConnectionString.Value,autoCreateOption);
            } else {
                XmlNode sourceNode=node.SelectSingleNode("./Source");
                if(sourceNode==null)
                    throw new ConfigFileFormatException("The publication '"+publication.Name+"' doesn't have either a SourceConnectionString attribute or a Source child block.");
                if(!sourceNode.HasChildNodes)
                    throw new ConfigFileFormatException("The publication '"+publication.Name+"' doesn't have any content in its Source child block.");
                // Only the first child node of Source is instantiated; the cast throws
                // InvalidCastException if the created object is not an ISource.
                publication.source=(ISource)Instantiator.FromXml(sourceNode.ChildNodes[0]);
            }

            XmlAttribute targetAttribute=node.Attributes["Target"];
            if(targetAttribute!=null) {
                publication.target=TargetFactory.CreateTarget(targetAttribute.Value);
            } else {
                XmlNode targetNode=node.SelectSingleNode("./Target");
                if(targetNode==null)
                    throw new ConfigFileFormatException("The publication '"+publication.Name+"' doesn't have either a Target attribute or a Target child block.");
                if(!targetNode.HasChildNodes)
                    throw new ConfigFileFormatException("The publication '"+publication.Name+"' doesn't have any content in its Target child block.");
                // As with Source, only the first child of the Target block is used, and it must
                // produce an ITarget.
                publication.target=(ITarget)Instantiator.FromXml(targetNode.ChildNodes[0]);
            }
            
            XmlNode linksNode=node.SelectSingleNode("./Links");
            if(linksNode!=null) {
                // Elements under Links are handed to Instantiator together with the publication
                // itself rather than being added here.
                Instantiator.AddListPropertyElements(linksNode,publication);
            }
            return publication;
        }
        /// <summary>
        /// Builds the chain from a fresh source store, then publishes it. If the target throws, the
        /// chain is dissolved so links can release what they hold (FileLoggerLink closes its file)
        /// before the exception is rethrown with isPublished still false.
        /// </summary>
        public void Publish() {
            if(isPublished) {
                Trace.TraceWarning("Publication '"+Name+"' is already published.");
                return;
            }
            Trace.TraceInformation("Starting publication of '"+Name+"'.");
            Trace.Indent();
            IDataStore source=Source.GetDataStore();
            if(TraceSwitch.TraceVerbose)
                Trace.TraceInformation("Chain source is of type "+source.GetType().Name);
            publishedChain=BuildChain(source);
            try {
                Target.Publish(publishedChain);
            } catch {
                DissolveChain(publishedChain);
                throw;
            }
            isPublished=true;
            Trace.Unindent();
            Trace.TraceInformation("Finishing publication of '"+Name+"'.");
        }
        public bool IsPublished { get { return isPublished; } }
        /// <summary>
        /// The target is unpublished before the chain is dissolved, so remote calls stop reaching
        /// the wrappers before they are taken apart.
        /// </summary>
        public void UnPublish() {
            if(!isPublished)
                return;
            Target.UnPublish();
            DissolveChain(publishedChain);
            publishedChain=null;
            isPublished=false;
        }
        /// <summary>
        /// Iterates the list from last to first lazily, without copying it or changing its order.
        /// </summary>
        IEnumerable<IChainLink> Reverse(IList<IChainLink> list) {
            for(int i=list.Count-1;i>=0;i--)
                yield return list[i];
        }
        /// <summary>
        /// Unwraps outermost first. With links sorted as A(1), B(2), the chain is B around A around
        /// source: B unwraps to A's store, then A unwraps to the source. This relies on links still
        /// being in the order BuildChain sorted them.
        /// </summary>
        void DissolveChain(IDataStore chain) {
            foreach(IChainLink link in Reverse(links))
                chain=link.UnwrapDataStore(chain);
        }

        /// <summary>
        /// Each link wraps the previous result, so the link with the lowest ChainPosition sits
        /// closest to the source and the highest is what the target receives.
        /// </summary>
        IDataStore BuildChain(IDataStore sourceDataStore) {
            // With no links the source store is published directly, and DissolveChain later has
            // nothing to unwrap.
            if(links.Count==0)
                return sourceDataStore;
            // Sorts the shared links list in place by ascending ChainPosition; for positions 3 and
            // 1 the comparison gives 2, so position 1 comes first. List.Sort is not stable, so
            // links with equal positions may end up in any order.
            links.Sort(delegate(IChainLink x,IChainLink y) { return x.ChainPosition-y.ChainPosition; });
            foreach(IChainLink link in links) {
                sourceDataStore=link.WrapDataStore(sourceDataStore);
                if(TraceSwitch.TraceVerbose)
                    Trace.TraceInformation("Added chain link of type "+sourceDataStore.GetType().Name);
            }

            return sourceDataStore;
        }
    }
    /// <summary>
    /// Exception type with the standard constructor set, including the protected serialization
    /// constructor.
    /// </summary>
    [Serializable]
    public class TypeInstantiationException:Exception {
        public TypeInstantiationException() { }
        public TypeInstantiationException(string message) : base(message) { }
        public TypeInstantiationException(string message,Exception innerException) : base(message,innerException) { }
        protected TypeInstantiationException(SerializationInfo info,StreamingContext context) : base(info,context) { }
    }
    /// <summary>
    /// Remoting channel for TCP using binary formatters on both ends; ensureSecurity is forwarded
    /// to ChannelServices.RegisterChannel.
    /// </summary>
    public class TCPTargetChannel:IRemotingTargetChannel {
        int port;
        public int Port { get { return port; } set { port=value; } }
        bool ensureSecurity;
        public bool EnsureSecurity { get { return ensureSecurity; } set { ensureSecurity=value; } }
        TraceSwitch traceSwitch;
        public TraceSwitch TraceSwitch {
            get {
                if(traceSwitch==null)
                    traceSwitch=new TraceSwitch("XPOPublication","","2");
                return traceSwitch;
            }
        }
        IChannel registeredChannel;
        bool isRegistered;
        public TCPTargetChannel() { }
        public TCPTargetChannel(int port,bool ensureSecurity) {
            this.port=port;
            this.ensureSecurity=ensureSecurity;
        }

        public bool IsRegistered { get { return isRegistered; } }
        /// <summary>
        /// The channel is named TCP plus the port, for example TCP8080, so two channel objects for
        /// the same port get the same name and ChannelServices rejects the second registration.
        /// </summary>
        void IRemotingTargetChannel.Register() {
            if(isRegistered) {
                Trace.TraceWarning("Remoting channel TCP:"+port+" is already registered.");
                return;
            }
            Hashtable t=new Hashtable();
            t["name"]="TCP"+port;
            t["port"]=Port;
            registeredChannel=new System.Runtime.Remoting.Channels.Tcp.TcpChannel(t,new BinaryClientFormatterSinkProvider(),new BinaryServerFormatterSinkProvider());
            ChannelServices.RegisterChannel(registeredChannel,ensureSecurity);
            Trace.TraceInformation("Remoting channel TCP:"+port+" has been registered.");
            isRegistered=true;
        }

        /// <summary>
        /// No-op when not registered; the channel is dropped after unregistering so a later
        /// Register creates a new one.
        /// </summary>
        void IRemotingTargetChannel.Unregister() {
            if(!isRegistered)
                return;
            ChannelServices.UnregisterChannel(registeredChannel);
            registeredChannel=null;
            isRegistered=false;
        }

    }
    /// <summary>
    /// HTTP variant that reuses Port and EnsureSecurity from TCPTargetChannel. It re-implements
    /// IRemotingTargetChannel, so calls through the interface reach its own Register and Unregister
    /// and its own private state, not the base class's.
    /// </summary>
    public class HTTPTargetChannel:TCPTargetChannel,IRemotingTargetChannel {
        TraceSwitch traceSwitch;
        public new TraceSwitch TraceSwitch {
            get {
                if(traceSwitch==null)
                    traceSwitch=new TraceSwitch("XPOPublication","","2");
                return traceSwitch;
            }
        }
        IChannel registeredChannel;
        bool isRegistered;
        /// <summary>
        /// Binary encoding is the default. TryCreateTarget uses the two-argument constructor, so
        /// URI-created HTTP targets always use binary.
        /// </summary>
        bool useBinaryEncoding=true;
        public bool UseBinaryEncoding { get { return useBinaryEncoding; } set { useBinaryEncoding=value; } }

        public HTTPTargetChannel() { }
        public HTTPTargetChannel(int port,bool ensureSecurity):base(port,ensureSecurity) { }
        public HTTPTargetChannel(int port,bool ensureSecurity,bool useBinaryEncoding):this(port,ensureSecurity) { this.useBinaryEncoding=useBinaryEncoding; }

        /// <summary>
        /// Hides the base property; only a reference typed as HTTPTargetChannel sees this class's
        /// registration state.
        /// </summary>
        public new bool IsRegistered { get { return isRegistered; } }
        void IRemotingTargetChannel.Register() {
            if(isRegistered) {
                Trace.TraceWarning("Remoting channel HTTP:"+Port+" is already registered.");
                return;
            }
            IClientChannelSinkProvider clientFormatterSinkProvider;
            // Client and server sink providers are picked by the same flag, so both ends of the
            // channel use the same format, SOAP or binary.
            if(!useBinaryEncoding) {
                clientFormatterSinkProvider=new SoapClientFormatterSinkProvider();
            } else
                clientFormatterSinkProvider=new BinaryClientFormatterSinkProvider();

            IServerChannelSinkProvider serverFormatterSinkProvider;
            if(!useBinaryEncoding) {
                serverFormatterSinkProvider=new SoapServerFormatterSinkProvider();
            } else
                serverFormatterSinkProvider=new BinaryServerFormatterSinkProvider();

            Hashtable t=new Hashtable();
            // Named HTTP plus the port, so an HTTP and a TCP channel on the same port get
            // different names.
            t["name"]="HTTP"+Port;
            t["port"]=Port;
            registeredChannel=new System.Runtime.Remoting.Channels.Http.HttpChannel(t,clientFormatterSinkProvider,serverFormatterSinkProvider);
            ChannelServices.RegisterChannel(registeredChannel,EnsureSecurity);
            Trace.TraceInformation("Remoting channel HTTP:"+Port+" has been registered.");
            isRegistered=true;
        }

        /// <summary>
        /// Mirrors the TCP version but releases only the channel this class registered.
        /// </summary>
        void IRemotingTargetChannel.Unregister() {
            if(!isRegistered)
                return;
            ChannelServices.UnregisterChannel(registeredChannel);
            registeredChannel=null;
            isRegistered=false;
        }
    }
}
