/*
 * Fetches multicast connection settings from the central hub and uses them to set up both ends of
 * a multicast link. GetMulticastConfig calls the hub's handler directly by reflection when this
 * process is the hub, and otherwise asks over the default hub client; it returns null on any
 * failure. GetServer starts a handler on its own configured address and schedules CheckNewConfig,
 * so clients are added as the hub hands out configs. GetClient asks the hub for settings and
 * starts its handler server with them.
 */
using System;
using System.Reflection;
using Thrift.Configuration;
using Thrift.Extension;
using Thrift.Protocol;
using Thrift.Proxy;
using Thrift.Server;
using Thrift.Transport;

namespace Thrift.Unity.Multicast
{
    public class UnityThriftMulticast
    {
        /// <summary>
        /// The address is the main connection's address, and t is the type whose upper-cased name
        /// and function list are sent. isClient tells the hub which end is asking:
        /// MulticastServer.CheckNewConfig passes the client type with true, and GetClient passes
        /// the handler type with false.
        /// </summary>
        internal static ConnectionConfig GetMulticastConfig(string mainConnectionAddress, Type t, bool isClient)
        {
            //Get Configuration from Central Hub in server side
            if (CentralConnectionConfig.config.IsCentralHub)
            {
                // In the hub process, the hub server is fetched or started at the central address
                // and queried in-process through the reflected method.
                var server = UnityThriftServer.GetDefaultServer();
                if (server != null)
                {
                    var typeName = UnityThriftBase.GetTypeUpperName(t);
                    var method = ReflectionCache.GetMethodByName(ReflectionCache.GetTypeFromInstance(server), "GetMulticastConnectionConfig",
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
                    // The argument array must match the reflected method's parameters in order and
                    // count; the trailing null fills the last parameter. If the invoked method
                    // returns something other than a ConnectionConfig, the "as" cast yields null
                    // rather than throwing.
                    return method.Invoke(server, new object[]
                    {
                        mainConnectionAddress,
                        typeName,
                        isClient,
                        (int)UnityThriftBase.GetCurrentProcessId(),
                        UnityThriftBase.GetFuncList(t),
                        null
                    }) as ConnectionConfig;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                //Get the default client to Central Hub
                ConnectionConfigRequest.Client client = null;
                // GetDefaultClient throws TTransportException when the hub cannot be reached; that
                // is logged as a plain message and becomes a null config.
                try
                {
                    client = UnityThriftClient.GetDefaultClient();
                }
                catch (TTransportException e)
                {
                    UnityThriftLogging.Log(e.Message);
                    return null;
                }
                if (client != null)
                {
                    var typeName = UnityThriftBase.GetTypeUpperName(t);
                    ConnectionConfig result = null;
                    // The same values are sent in the same order as in the in-process call above,
                    // including the trailing null.
                    if (client.TryGetMulticastConnectionConfig(mainConnectionAddress,
                        typeName,
                        isClient,
                        (int)UnityThriftBase.GetCurrentProcessId(),
                        UnityThriftBase.GetFuncList(t),
                        null,
                        out result))
                    {
                        return result;
                    }
                    else
                    {
                        UnityThriftLogging.LogError("Request Connection Configuration from "
                            + CentralConnectionConfig.config.Address + " with transport "
                            + CentralConnectionConfig.config.TransportType.ToString() + " failed!");
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The returned server has no clients yet. They appear only after CheckNewConfig runs and
        /// the hub returns a config, so ForEachClient does nothing at first.
        /// </summary>
        public static MulticastServer<C, H> GetServer<C, H>() where C : ClientProxy where H : HandlerProxy
        {
            var multicastServer = new MulticastServer<C, H>();
            //Initialize handler(server side)
            var handlerType = typeof(H);
            {
                var handlerAddress = UnityThriftBase.GetAddress(handlerType);
                // If a server already runs at this address, its handler is reused, and the as-cast
                // gives null when that handler is not an H.
                multicastServer.Handler = UnityThriftServer.Get(
                    handlerType,
                    handlerAddress,
                    UnityThriftBase.GetPriority(handlerType),
                    ServerType.ThreadPool,
                    //Does not use Central Hub's config(TransportType, ProtocolType...)
                    //Since MulticastServer needs to initialize {ClientProxy} of actual client process, so Handler should use the same config below.
                    UnityThriftBase.GetTransportType(handlerType),
                    UnityThriftBase.GetProtocolType(handlerType),
                    UnityThriftBase.GetServerTimeout(handlerType),
                    UnityThriftBase.GetClientTimeout(handlerType)
                    ) as H;
                UnityThriftLogging.Log("Create Multicast Server: Client[" + typeof(C) + "], Handler[" + typeof(H) + "]");
            }
            //Register multicast config scheduled event({MulticastServer} class)
            {
                // Each time the scheduler runs CheckNewConfig, it asks the hub once and adds at
                // most one client.
                UnityServerScheduler.Register(ServerPriority.Normal, multicastServer.CheckNewConfig);
            }
            return multicastServer;
        }

        /// <summary>
        /// Returns null when the hub gives no config, such as when it is unreachable or the request
        /// fails; callers must check before using Handler or Client.
        /// </summary>
        public static MulticastClient<C, H> GetClient<C, H>() where C : ClientProxy where H : HandlerProxy
        {
            var multicastClient = new MulticastClient<C, H>();
            UnityThriftLogging.Log("Create Multicast Client: Client[" + typeof(C) + "], Handler[" + typeof(H) + "]");
            //Get ConnectionConfig for this client
            var config = GetMulticastConfig(UnityThriftBase.GetAddress(typeof(C)), typeof(H), false);
            //Without settings from the hub no multicast client can be made
            if (config == null)
            {
                return null;
            }
            //Initialize the multicast client side Server
            {
                // Unlike GetServer, every setting here, including server type, comes from the
                // hub's config rather than from UnityThriftBase lookups on the type.
                multicastClient.Handler = UnityThriftServer.Get(
                    typeof(H),
                    config.Address,
                    config.ServerPriority,
                    config.ServerType,
                    config.TransportType,
                    config.ProtocolType,
                    config.ServerTimeout,
                    config.ClientTimeout
                    ) as H;
                UnityThriftLogging.Log("Create Multicast Client side Server: Client[" + typeof(C) + "], Handler[" + typeof(H) + "]");
            }
            return multicastClient;
        }
    }
}
