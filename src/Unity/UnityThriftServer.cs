/*
 * Hosts Thrift services inside Unity, with one component and one listening thread per address. Get
 * creates a GameObject with this component and stores its settings. initialize then creates the
 * handler, registers it in the static address map, builds the processor and server for the
 * handler's service, and starts Serve on a new thread. Later calls return the running handler, or
 * rebuild it when the settings differ. A TimerHandler on the server stamps a connection on each
 * processed call and cancels connections idle longer than the server timeout. On quit the entry is
 * removed and the server stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Thrift;
using Thrift.Protocol;
using Thrift.Server;
using Thrift.Transport;
using Thrift.Proxy;
using Thrift.Configuration;
using Thrift.Extension;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Thrift.Unity
{
    /// <summary>
    ///	Represents a server object
    /// </summary>
    public class UnityThriftServer : UnityThriftBase
    {
        /// <summary>
        /// The HandlerProxy subclass to create. Its base type must be nested in a service type that
        /// also nests Processor, ISyncServer and Client types, which new_server and new_handler
        /// look up by name.
        /// </summary>
        [ReadOnly]
        [TypeExtends(typeof(HandlerProxy))]
        public SerialType handlerType;
        /// <summary>
        /// Servers by address; only one server per address, whatever its handler type.
        /// </summary>
        private static Dictionary<string, UnityThriftServer> _handlers = new Dictionary<string, UnityThriftServer>();

        /// <summary>
        /// Per-connection context: the time the connection was last active, plus the context
        /// created by any wrapped event handler.
        /// </summary>
        [Serializable]
        private class ServerTimer
        {
            public long lastHeartBeatTime;
            public object additionalContext;
            public ServerTimer(long _lastHeartBeatTime, object additional = null) { lastHeartBeatTime = _lastHeartBeatTime; additionalContext = additional; }
        }
        /// <summary>
        /// The same list the TimerHandler fills, so open connections show in the inspector.
        /// </summary>
        [ReadOnly]
        [SerializeField]
        private List<ServerTimer> serverTimers;

        /// <summary>
        /// Server event hook that adds the idle timeout on top of an optional extra handler; it
        /// passes that handler its own context, unwrapped from each ServerTimer.
        /// </summary>
        private class TimerHandler : TServerEventHandler
        {
            private readonly TServerEventHandler additionalEventHandler;
            private List<ServerTimer> timerList;
            private long timeoutInTicks;
            private string typename;

            public TimerHandler(string _typename, long _timeoutTicks, List<ServerTimer> _timers, TServerEventHandler additional = null)
            {
                typename = _typename;
                timeoutInTicks = _timeoutTicks;
                timerList = _timers;
                additionalEventHandler = additional;
            }

            public void preServe()
            {
                if (additionalEventHandler != null)
                    additionalEventHandler.preServe();
            }

            /// <summary>
            /// A new connection's timer starts at creation, so the connection gets a full timeout
            /// before its first call.
            /// </summary>
            public object createContext(TProtocol input, TProtocol output)
            {
                object myContext = null;
                if (additionalEventHandler != null)
                    myContext = additionalEventHandler.createContext(input, output);

                var ctx = new ServerTimer(Stopwatch.GetTimestamp(), myContext);
                // Added and removed from server threads, so under the list's lock.
                lock (timerList)
                    timerList.Add(ctx);
                return ctx;
            }

            public void deleteContext(object serverContext, TProtocol input, TProtocol output)
            {
                ServerTimer ctx = (ServerTimer)serverContext;
                if (additionalEventHandler != null)
                    additionalEventHandler.deleteContext(ctx.additionalContext, input, output);
                lock (timerList)
                    timerList.Remove(ctx);
            }

            /// <summary>
            /// Once a connection has been idle beyond the timeout, this logs and throws a
            /// TTransportException of type Interrupted to cancel it. With a 3000 ms server timeout
            /// and a Frequency of 10,000,000, the limit is 30,000,000 ticks.
            /// </summary>
            public void routineContext(object serverContext)
            {
                ServerTimer ctx = (ServerTimer)serverContext;
                if (additionalEventHandler != null)
                    additionalEventHandler.routineContext(ctx.additionalContext);

                if (ctx.lastHeartBeatTime < Stopwatch.GetTimestamp() - timeoutInTicks)
                {
                    UnityThriftLogging.Log(typename + " Cancel Connection with Inactive Client!");
                    throw new TTransportException(TTransportException.ExceptionType.Interrupted, "Server Timeout");
                }
            }

            /// <summary>
            /// Each processed request resets the connection's idle timer.
            /// </summary>
            public void processContext(object serverContext, TTransport transport)
            {
                ServerTimer ctx = (ServerTimer)serverContext;
                if (additionalEventHandler != null)
                    additionalEventHandler.processContext(ctx.additionalContext, transport);
                ctx.lastHeartBeatTime = Stopwatch.GetTimestamp();
            }
        }

        /// <summary>
        /// Non-generic entry used by the multicast and hub code. An existing server at the address
        /// is returned without comparing type or settings, and new servers get no extra event
        /// handler.
        /// </summary>
        internal static object Get(
            Type t,
            string address,
            ServerPriority priority,
            ServerType serverType,
            TransportType transportType,
            ProtocolType protocolType,
            int serverTimeout,
            int clientTimeout)
        {
            if (_handlers.ContainsKey(address))
            {
				return _handlers[address].currentHandler;
            }
            else
            {
                GameObject go = new GameObject("Thrift Server " + address);
                if (GroupTransform != null)
                    go.transform.SetParent(GroupTransform);
                else
                    DontDestroyOnLoad(go);

                var handler = go.AddComponent<UnityThriftServer>();
                handler.address = address;
                handler.handlerType = t;
                handler.serverType = serverType;
                handler.transportType = transportType;
                handler.protocolType = protocolType;
                handler.serverPriority = priority;

                handler.serverTimeoutInMilliSeconds = serverTimeout;
                handler.serverTimeoutInTicks = serverTimeout * Stopwatch.Frequency / 1000;
                handler.clientTimeoutInMilliSeconds = clientTimeout;
                handler.clientTimeoutInTicks = clientTimeout * Stopwatch.Frequency / 1000;
				
                return handler.initialize();
            }
        }
        public static T Get<T>() where T : HandlerProxy
        {
            Type type = typeof(T);
            string address = UnityThriftBase.GetAddress(type);
            return Get<T>(address);
        }

        /// <summary>
        /// The priority applies only when no server runs at the default address yet; an existing
        /// server is returned unchanged.
        /// </summary>
        public static T Get<T>(ServerPriority customizedPriority) where T : HandlerProxy
        {
            Type type = typeof(T);
            string address = UnityThriftBase.GetAddress(type);

            if (_handlers.ContainsKey(address))
            {
                return _handlers[address].currentHandler as T;
            }
            else
            {
                var serverType = UnityThriftBase.GetServerType(type);
                var transportType = UnityThriftBase.GetTransportType(type);
                var protocolType = UnityThriftBase.GetProtocolType(type);
                var serverTimeout = UnityThriftBase.GetServerTimeout(type);
                var clientTimeout = UnityThriftBase.GetClientTimeout(type);

                return Get<T>(address, customizedPriority, serverType, transportType, protocolType, serverTimeout, clientTimeout);
            }
        }

        internal static T Get<T>(string customizedAddress) where T : HandlerProxy
        {
            if (_handlers.ContainsKey(customizedAddress))
            {
                return _handlers[customizedAddress].currentHandler as T;
            }
            else
            {
                Type type = typeof(T);
                var priority = UnityThriftBase.GetPriority(type);
                var serverType = UnityThriftBase.GetServerType(type);
                var transportType = UnityThriftBase.GetTransportType(type);
                var protocolType = UnityThriftBase.GetProtocolType(type);
                var serverTimeout = UnityThriftBase.GetServerTimeout(type);
                var clientTimeout = UnityThriftBase.GetClientTimeout(type);

                return Get<T>(customizedAddress, priority, serverType, transportType, protocolType, serverTimeout, clientTimeout);
            }
        }

        /// <summary>
        /// When the address is taken and any setting differs, the running server is stopped and the
        /// same component is rebuilt with a new handler instance. The extra event handler is not
        /// compared, so passing a different one alone does not rebuild.
        /// </summary>
        public static T Get<T>(string address,ServerPriority priority,ServerType serverType,TransportType transportType,ProtocolType protocolType,int serverTimeout,int clientTimeout,TServerEventHandler additionalHandler=null) where T : HandlerProxy
        {
            if (_handlers.ContainsKey(address))
            {
                var handler = _handlers[address];

                if (handler.handlerType.Type != typeof (T) ||
                    handler.serverType != serverType ||
                    handler.transportType != transportType ||
                    handler.protocolType != protocolType ||
                    handler.serverPriority != priority ||
                    handler.serverTimeoutInMilliSeconds != serverTimeout ||
                    handler.clientTimeoutInMilliSeconds != clientTimeout
                    )
                {
                    // The server is stopped and the entry removed first, because new_handler
                    // throws while the address is still registered.
                    handler.close();
                    _handlers.Remove(address);

                    handler.handlerType = typeof (T);
                    handler.serverType = serverType;
                    handler.transportType = transportType;
                    handler.protocolType = protocolType;
                    handler.serverPriority = priority;

                    handler.serverTimeoutInMilliSeconds = serverTimeout;
                    handler.serverTimeoutInTicks = serverTimeout*Stopwatch.Frequency/1000;
                    handler.clientTimeoutInMilliSeconds = clientTimeout;
                    handler.clientTimeoutInTicks = clientTimeout*Stopwatch.Frequency/1000;

					handler.additionalHandler = additionalHandler;

                    return handler.initialize() as T;
                }
                else
                {
                    return handler.currentHandler as T;
                }
            }
            else
            {
                GameObject go = new GameObject("Thrift Server " + address);
                if (GroupTransform != null)
                    go.transform.SetParent(GroupTransform);
                else
                    DontDestroyOnLoad(go);

                var handler = go.AddComponent<UnityThriftServer>();
                handler.address = address;
                handler.handlerType = typeof (T);
                handler.serverType = serverType;
                handler.transportType = transportType;
                handler.protocolType = protocolType;
                handler.serverPriority = priority;

                handler.serverTimeoutInMilliSeconds = serverTimeout;
                handler.serverTimeoutInTicks = serverTimeout*Stopwatch.Frequency/1000;
                handler.clientTimeoutInMilliSeconds = clientTimeout;
                handler.clientTimeoutInTicks = clientTimeout*Stopwatch.Frequency/1000;

				handler.additionalHandler = additionalHandler;

                return handler.initialize() as T;
            }
        }

        /// <summary>
        /// Resolves the hub handler type from its configured name and returns the hub server at the
        /// central address, starting it if needed.
        /// </summary>
        internal static object GetDefaultServer()
        {
            var t = ReflectionCache.GetTypeFromName(CentralConnectionConfig.config.CentralHubHandlerType);
            return Get(t,
                CentralConnectionConfig.config.Address,
                CentralConnectionConfig.config.ServerPriority,
                CentralConnectionConfig.config.ServerType,
                CentralConnectionConfig.config.TransportType,
                CentralConnectionConfig.config.ProtocolType,
                CentralConnectionConfig.config.ServerTimeout,
                CentralConnectionConfig.config.ClientTimeout
                );
        }

        [ReadOnly]
        [SerializeField]
        private bool _isOpen;

        public HandlerProxy currentHandler;

		private TServerEventHandler additionalHandler;
        private ThriftHandlerProxy currentHandlerProxy;
        private TServer server;
        private Thread serverThread;
        private TimerHandler timerHandler;
        /// <summary>
        /// Starts the server for a component that reaches Update while not open, and keeps its
        /// GameObject across scene loads; this check keys on _isOpen, which close clears.
        /// </summary>
        protected override void CheckInitialize()
        {
            if (!_isOpen)
            {
                DontDestroyOnLoad(gameObject);
                initialize();
            }
        }
        void Update()
        {
            CheckInitialize();
        }

        public bool isOpen
        {
            get
            {
                return _isOpen;
            }
        }
        /// <summary>
        /// Splits the base type's assembly-qualified name to find sibling nested types. For a base
        /// named "Ns.Calc+Iface, CalcAsm, Version=...", splitting on '+' gives "Ns.Calc" and
        /// "Iface, CalcAsm, ...". The second comma part, " CalcAsm", is the assembly, so the
        /// processor type becomes "Ns.Calc+Processor, CalcAsm". The base must contain exactly one
        /// '+' for these indexes to pick the right parts.
        /// </summary>
        private void new_server()
        {
            string[] baseInfo = handlerType.Type.BaseType.AssemblyQualifiedName.Split('+');
            string prefixInfo = baseInfo[0];
            string suffixInfo = baseInfo[1].Split(',')[1];

            TServerTransport transport = UnityThriftExtension.GetServerTransport(transportType, address);
            Type processorType = Type.GetType(prefixInfo + "+Processor," + suffixInfo);
            Type handlerInterfaceType = Type.GetType(prefixInfo + "+ISyncServer," + suffixInfo);
            ConstructorInfo constructor = processorType.GetConstructor(new Type[] { handlerInterfaceType });
            // The processor takes the handler as the service's ISyncServer, so currentHandler must
            // exist and implement that interface before this runs.
            TProcessor processor = constructor.Invoke(new object[] { currentHandler }) as TProcessor;

            TProtocolFactory protocolFactory = UnityThriftExtension.GetProtocolFactory(protocolType);

            server = UnityThriftExtension.GetServer(serverType, processor, transport, protocolFactory);
            // The timer handler is set before Serve starts, so each connection gets a ServerTimer.
            server.setEventHandler(timerHandler);

            // Serve blocks, so it runs on its own thread; _isOpen is set once the thread starts,
            // not when listening begins.
            serverThread = new Thread(Serve);
            serverThread.Start();

            _isOpen = true;
        }

        private void new_handler()
        {
            string[] baseInfo = handlerType.Type.BaseType.AssemblyQualifiedName.Split('+');
            string prefixInfo = baseInfo[0];
            string suffixInfo = baseInfo[1].Split(',')[1];
            // Needs a public parameterless constructor on the handler type; the proxy gets the
            // service's Client type and this server's priority.
            currentHandler = Activator.CreateInstance(handlerType.Type) as HandlerProxy;
            currentHandlerProxy = new ThriftHandlerProxy(currentHandler, Type.GetType(prefixInfo + "+Client," + suffixInfo), serverPriority);
            currentHandler.SetProxy(currentHandlerProxy);

            // Registration happens here, before any server is built, so a duplicate address throws
            // without starting a listener.
            if (_handlers.ContainsKey(address))
                throw new InvalidOperationException("Server Already Exists!");
            else
                _handlers.Add(address, this);
        }

        /// <summary>
        /// The timer list and TimerHandler come first because new_server installs timerHandler.
        /// new_handler must then create and register currentHandler before new_server wraps it in a
        /// processor. A fresh list also drops entries from a previous run.
        /// </summary>
        protected override object initialize()
        {
            serverTimers = new List<ServerTimer>();
            timerHandler = new TimerHandler(handlerType.Type.Name, serverTimeoutInTicks, serverTimers, additionalHandler);

            new_handler();

			new_server();

			return currentHandler;
        }

        /// <summary>
        /// Stops the server and then aborts its thread. Any exception is logged rather than thrown,
        /// and _isOpen is cleared only when both steps succeed.
        /// </summary>
        protected void close()
        {
            try
            {
                server.Stop();
                serverThread.Abort();
                UnityThriftLogging.Log(handlerType.Type.Name + " Stop Listening");
                _isOpen = false;
            }
            catch (Exception ex)
            {
                UnityThriftLogging.LogException(ex);
            }
        }

        /// <summary>
        /// Thread body for the listener: an abort is logged as a stop, and any other exception is
        /// logged before the thread ends.
        /// </summary>
        public void Serve()
        {
            try
            {
                UnityThriftLogging.Log(handlerType.Type.Name + " Start Listening on [" + address + "] with Priority:" + serverPriority.ToString());
                server.Serve();
            }
            catch (ThreadAbortException)
            {
                UnityThriftLogging.Log(handlerType.Type.Name + " Thread Listening on [" + address + "] is Abort");
            }
            catch (Exception ex)
            {
                UnityThriftLogging.LogException(ex);
            }
        }

        /// <summary>
        /// Unlike the client, the entry is removed rather than replaced with a null marker, and
        /// then the server is stopped.
        /// </summary>
        private void OnApplicationQuit()
        {
            if (_handlers != null && _handlers.ContainsKey(address))
            {
                _handlers.Remove(address);
            }
			else
			{
				UnityThriftLogging.LogError("Server Type "+handlerType.Type.Name+" does not initialized correctly!");
			}

            UnityThriftLogging.Log("Closing server connection " + address);
            close();
            UnityThriftLogging.Log("Closed server connection " + address);
        }
    }
}
