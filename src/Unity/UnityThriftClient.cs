/*
 * Creates, caches and checks Thrift client connections, with one Unity component per address. Get
 * builds a GameObject with this component and fills in its settings; initialize then builds the
 * client proxy and registers it in the static address map. Later Get calls return the registered
 * client, or rebuild it when the settings differ. Validate and ValidateOnce open the transport to
 * test reachability, and GetDefaultClient does this for the central hub. Update mirrors the
 * transport state and, once the client timeout has passed, calls validate_ping by reflection,
 * replacing the client if that call throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Thrift;
using Thrift.Protocol;
using Thrift.Server;
using Thrift.Transport;
using Thrift.Proxy;
using Thrift.Configuration;
using Thrift.Extension;
using UnityEngine;

namespace Thrift.Unity
{
	/// <summary>
	///	Represents a client object
	/// </summary>
	public class UnityThriftClient : UnityThriftBase
	{
		/// <summary>
		/// The concrete ClientProxy subclass to build; new_client needs it to have a public
		/// constructor taking a TProtocol.
		/// </summary>
		[ReadOnly]
		[TypeExtends(typeof (ClientProxy))]
		public SerialType clientType;

		/// <summary>
		/// The proxy handed out by Get; new_client replaces it after a failed heartbeat.
		/// </summary>
		private object currentClient;
		/// <summary>
		/// One entry per address across all client types. A null value marks an address whose
		/// client ran OnApplicationQuit; Get then returns null for it rather than building a new
		/// client.
		/// </summary>
		private static Dictionary<string, UnityThriftClient> _clientBehaviours = new Dictionary<string, UnityThriftClient>();
		private MethodInfo _heartbeatMethod;

		public static bool ValidateOnce<T>(bool nolog = false) where T : ClientProxy
		{
			Type type = typeof (T);
			return ValidateOnce<T>(UnityThriftBase.GetAddress(type), nolog);
		}

		/// <summary>
		/// For a registered address, the client's own transport is opened and left open. For an
		/// unknown address, a temporary transport of T's configured type is opened and closed
		/// again, so no client is created or registered.
		/// </summary>
		internal static bool ValidateOnce<T>(string address, bool nolog = false) where T : ClientProxy
		{
			Type type = typeof (T);

			if (_clientBehaviours.ContainsKey(address))
			{
				if (_clientBehaviours[address] == null)
				{
					UnityThriftLogging.LogError("Validate Connection when the Application is about to Quit!");
					return false;
				}

				var currentBehaviour = _clientBehaviours[address];

				try
				{
					if (currentBehaviour.transport.IsOpen)
						return true;

					currentBehaviour.transport.Open();
					if (!nolog)
						UnityThriftLogging.Log("Thrift Client Validated Connection at [" + address + "]");

					return currentBehaviour.transport.IsOpen;
				}
				catch (TTransportException)
				{
					// On failure the transport is closed, and anything Close throws is only
					// logged, so a half-open transport does not linger.
					CloseTmpConnection(currentBehaviour.transport);
					if (!nolog)
						UnityThriftLogging.LogWarning("Thrift Client Validation Failed at [" + address + "]");
					return false;
				}
				catch (Exception ex)
				{
					CloseTmpConnection(currentBehaviour.transport);
					if (!nolog)
					{
						UnityThriftLogging.LogError("Thrift Client Validation Failed at [" + address + "] with Unexpected Reason!");
						UnityThriftLogging.LogException(ex);
					}
					return false;
				}
			}
			else
			{
				TTransport tmpTransport = UnityThriftExtension.GetClientTransport(GetTransportType(type), address);

				try
				{
					if (tmpTransport.IsOpen)
						return true;

					tmpTransport.Open();
					if (!nolog)
						UnityThriftLogging.Log("Thrift Client Validated Connection at [" + address + "]");

					if (!tmpTransport.IsOpen)
						return false;

					// The probe connection is closed once it has proved reachable; only the
					// registered branch keeps its transport open.
					tmpTransport.Close();
					return true;
				}
				catch (TTransportException)
				{
					CloseTmpConnection(tmpTransport);
					if (!nolog)
						UnityThriftLogging.LogWarning("Thrift Client Validation Failed at [" + address + "]");
					return false;
				}
				catch (Exception ex)
				{
					CloseTmpConnection(tmpTransport);
					if (!nolog)
					{
						UnityThriftLogging.LogError("Thrift Client Validation Failed at [" + address + "] with Unexpected Reason!");
						UnityThriftLogging.LogException(ex);
					}
					return false;
				}
			}
		}

		/// <summary>
		/// Unlike ValidateOnce, an unknown address is an error here, because this path only reopens
		/// the transport of an already registered client.
		/// </summary>
		private static bool Validate(Type t, string address, bool nolog)
		{
			if (_clientBehaviours.ContainsKey(address))
			{
				if (_clientBehaviours[address] == null)
				{
					UnityThriftLogging.LogError("Validate Connection when the Application is about to Quit!");
					return false;
				}

				var currentBehaviour = _clientBehaviours[address];
				
				try
				{
					if (currentBehaviour.transport.IsOpen)
						return true;

					currentBehaviour.transport.Open();
					if (!nolog)
					{
						// The flag is cleared only on a logged success, so a later failure after
						// reconnecting gets reported again.
						currentBehaviour.alreadyValidateFailed = false;
						UnityThriftLogging.Log("Thrift Client Validated Connection at [" + address + "]");
					}

					return currentBehaviour.transport.IsOpen;
				}
				catch (TTransportException)
				{
					CloseTmpConnection(currentBehaviour.transport);
					// A run of transport failures is logged once; the flag stays set until a
					// logged validation succeeds.
					if (!nolog && !currentBehaviour.alreadyValidateFailed)
					{
						currentBehaviour.alreadyValidateFailed = true;
						UnityThriftLogging.LogError("Thrift Client Validation Failed at [" + address + "]");
					}
					return false;
				}
				catch (Exception ex)
				{
					CloseTmpConnection(currentBehaviour.transport);
					if (!nolog)
					{
						UnityThriftLogging.LogError("Thrift Client Validation Failed at [" + address + "] with Unexpected Reason!");
						UnityThriftLogging.LogException(ex);
					}
					return false;
				}
			}
			else
			{
				if (!nolog)
					UnityThriftLogging.LogError("Client Type "+t.Name+" does not initialized correctly!");
				return false;
			}
		}

		public static bool Validate<T>(bool nolog = false) where T : ClientProxy
		{
			Type type = typeof (T);
			return Validate<T>(UnityThriftBase.GetAddress(type), nolog);
		}

		/// <summary>
		/// Get&lt;T&gt; registers a client at this address when none exists, so the private
		/// Validate does not take its unregistered branch.
		/// </summary>
		public static bool Validate<T>(string address, bool nolog = false) where T : ClientProxy
		{
			Get<T>(address);	// A dirty way to create all behaviours
			Type type = typeof (T);
			return Validate(type, address, nolog);
		}

		[ReadOnly]
		[SerializeField]
		private bool _isConnected;
		[ReadOnly]
		[SerializeField]
		private long lastHeartbeatTime = -1;
		private object[] _emptyArgs = new object[0];
		private TTransport transport;
		private TProtocol protocol;

		/// <summary>
		/// Closes only if the transport is open, and logs anything Close throws instead of
		/// rethrowing it, so catch blocks and shutdown code can call it freely.
		/// </summary>
		private static void CloseTmpConnection(TTransport _tmpTransport)
		{
			try
			{
				if (_tmpTransport.IsOpen)
					_tmpTransport.Close();
			}
			catch (Exception ex)
			{
				UnityThriftLogging.LogException(ex);
			}
		}

		public static T Get<T>() where T : ClientProxy
		{
			Type type = typeof (T);
			string address = UnityThriftBase.GetAddress(type);
			return Get<T>(address);
		}

		/// <summary>
		/// An existing entry is returned as it is, even when its type or settings differ from T's
		/// defaults; the as-cast then gives null for another type. Only unknown addresses read T's
		/// defaults.
		/// </summary>
		public static T Get<T>(string customizedAddress) where T : ClientProxy
		{
			if (_clientBehaviours.ContainsKey(customizedAddress))
			{
				var client = _clientBehaviours[customizedAddress];
				if (client != null)
					return client.currentClient as T;

				// A null entry is the quit marker left by OnApplicationQuit.
				return null;
			}
			else
			{
				Type type = typeof (T);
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
		/// When the address is taken and any setting differs, the same component is reconfigured in
		/// place and rebuilt; when all settings match, the existing client is returned.
		/// </summary>
		public static T Get<T>(string address,
			ServerPriority priority,
			ServerType serverType,
			TransportType transportType,
			ProtocolType protocolType,
			int serverTimeout,
			int clientTimeout)
			where T : ClientProxy
		{
			if (_clientBehaviours != null && _clientBehaviours.ContainsKey(address))
			{
				var client = _clientBehaviours[address];

				if (client != null)
				{
					if (client.clientType.Type != typeof (T)
						|| client.serverType != serverType
						|| client.transportType != transportType
						|| client.protocolType != protocolType
						|| client.serverPriority != priority
						|| client.serverTimeoutInMilliSeconds != serverTimeout
						|| client.clientTimeoutInMilliSeconds != clientTimeout
						)
					{
						client.address = address;
						client.clientType = typeof (T);
						client.serverType = serverType;
						client.transportType = transportType;
						client.protocolType = protocolType;
						client.serverPriority = priority;

						client.serverTimeoutInMilliSeconds = serverTimeout;
						// Milliseconds become Stopwatch ticks. The long Frequency makes the
						// product long, and multiplying before dividing keeps precision: 5000 ms
						// with a Frequency of 10,000,000 gives 50,000,000 ticks.
						client.serverTimeoutInTicks = serverTimeout*Stopwatch.Frequency/1000;
						client.clientTimeoutInMilliSeconds = clientTimeout;
						client.clientTimeoutInTicks = clientTimeout*Stopwatch.Frequency/1000;

						// The old transport is closed and the entry removed before initialize,
						// because initialize throws if the address is still registered.
						client.close();
						_clientBehaviours.Remove(address);

						return client.initialize() as T;
					}
					else
					{
						return client.currentClient as T;
					}
				}

				// Reached only for the quit marker.
				return null;
			}
			else
			{
				// A new component is parented under GroupTransform when that is set; otherwise its
				// GameObject is kept across scene loads.
				GameObject go = new GameObject("Thrift Client " + address);
				if (GroupTransform != null)
					go.transform.SetParent(GroupTransform);
				else
					DontDestroyOnLoad(go);

				var client = go.AddComponent<UnityThriftClient>();
				client.address = address;
				client.clientType = typeof (T);
				client.serverType = serverType;
				client.transportType = transportType;
				client.protocolType = protocolType;
				client.serverPriority = priority;

				client.serverTimeoutInMilliSeconds = serverTimeout;
				client.serverTimeoutInTicks = serverTimeout*Stopwatch.Frequency/1000;
				client.clientTimeoutInMilliSeconds = clientTimeout;
				client.clientTimeoutInTicks = clientTimeout*Stopwatch.Frequency/1000;

				return client.initialize() as T;
			}
		}

		/// <summary>
		/// Gets or builds the client for the hub's configured address and settings, then validates
		/// it without logging. If the hub is unreachable, it throws TTransportException NotOpen
		/// rather than returning the client.
		/// </summary>
		internal static Configuration.ConnectionConfigRequest.Client GetDefaultClient()
		{
			var c = Get<ConnectionConfigRequest.Client>(CentralConnectionConfig.config.Address,
				CentralConnectionConfig.config.ServerPriority,
				CentralConnectionConfig.config.ServerType,
				CentralConnectionConfig.config.TransportType,
				CentralConnectionConfig.config.ProtocolType,
				CentralConnectionConfig.config.ServerTimeout,
				CentralConnectionConfig.config.ClientTimeout
				);

			if (Validate(typeof (ConnectionConfigRequest.Client), CentralConnectionConfig.config.Address, true))
				return c;
			else
				throw new TTransportException(TTransportException.ExceptionType.NotOpen, "Central Hub is not open!");
		}

		/// <summary>
		/// Set by initialize; CheckInitialize and Update test it before touching the transport.
		/// </summary>
		private bool initialized;
		private bool alreadyValidateFailed;
		/// <summary>
		/// Reports hub reachability as a bool and swallows any exception GetDefaultClient throws.
		/// </summary>
		public static bool ValidateCentralHub()
		{
			try
			{
				return GetDefaultClient() != null;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Here the flag defaults to false, unlike in the internal overload, so public callers
		/// build no client unless they ask for one.
		/// </summary>
		public static bool ValidateFunction<T>(string function_name, bool createClientIfNecessary = false) where T : ClientProxy
		{
			Type type = typeof (T);
			return ValidateFunction<T>(UnityThriftBase.GetAddress(type), function_name, createClientIfNecessary);
		}

		/// <summary>
		/// True only when a client exists at the address, its remote function list has been filled,
		/// and that list contains the name; an unfilled list counts as false.
		/// </summary>
		internal static bool ValidateFunction<T>(string address, string function_name, bool createDefaultClientIfNecessary = true) where T : ClientProxy
		{
			if (createDefaultClientIfNecessary)
			{
				Get<T>();	// Should only be used in multicast situations, which is guaranteed that at least one client of that type will initialized already
			}

			if (_clientBehaviours != null && _clientBehaviours.ContainsKey(address))
			{
				var list = _clientBehaviours[address].remote_function_list;
				if (list != null && list.Initialized)
				{
					return list.Contains(function_name);
				}
			}

			return false;
		}

		/// <summary>
		/// Builds the client for a component that reaches Update without having been initialized
		/// through Get, and keeps its GameObject across scene loads.
		/// </summary>
		protected override void CheckInitialize()
		{
			if (!initialized)
			{
				DontDestroyOnLoad(gameObject);
				initialize();
			}
		}
		void Update()
		{
			CheckInitialize();

			if (initialized)
			{
				// Mirrors the transport state into the serialized field behind isConnected.
				_isConnected = transport.IsOpen;
			}

			CheckHeartBeat();
		}

		/// <summary>
		/// Looks up the non-public instance method validate_ping on the client's runtime type and
		/// caches it once found. It stays null while there is no client or no such method, and null
		/// turns heartbeats off.
		/// </summary>
		private MethodInfo heartbeatMethod
		{
			get
			{
				if (_heartbeatMethod == null && currentClient != null)
					_heartbeatMethod = currentClient.GetType().GetMethod("validate_ping", BindingFlags.NonPublic | BindingFlags.Instance);
				return _heartbeatMethod;
			}
		}

		/// <summary>
		/// Pings at most once per client timeout while connected; -1 marks no successful ping yet.
		/// With a 1000 ms client timeout and a Frequency of 10,000,000, a ping fires once more than
		/// 10,000,000 ticks have passed since the last success.
		/// </summary>
		void CheckHeartBeat()
		{
			if (initialized && isConnected
				&& currentClient != null
				&& lastHeartbeatTime < Stopwatch.GetTimestamp() - clientTimeoutInTicks
				&& heartbeatMethod != null)
			{
				try
				{
					heartbeatMethod.Invoke(currentClient, _emptyArgs);
					lastHeartbeatTime = Stopwatch.GetTimestamp();
				}
				catch (TargetInvocationException ex)
				{
					// Invoke wraps whatever validate_ping throws in a TargetInvocationException.
					// This unwraps up to one more level and logs only causes that are not
					// TTransportException.
					if (ex.InnerException is TargetInvocationException)
					{
						if (!(ex.InnerException.InnerException is TTransportException))
							UnityThriftLogging.LogError("Heart Beat Failed at [" + address + "] with error: " + ex.InnerException.InnerException.Message);
					}
					else
					{
						if (!(ex.InnerException is TTransportException))
							UnityThriftLogging.LogError("Heart Beat Failed at [" + address + "] with error: " + ex.InnerException.Message);
					}

					// After a failed ping, the old transport is closed, the timer is reset, and a
					// fresh client, transport, protocol and function list are built for the same
					// address; the registry entry itself is not touched.
					_isConnected = false;
					close();
					lastHeartbeatTime = -1;
					currentClient = new_client();

					if (!_clientBehaviours.ContainsKey(address))
						throw new InvalidOperationException("Heart Beat Failed in a non exist Client at [" + address + "]");
				}
			}
		}

		public bool isConnected
		{
			get
			{
				return _isConnected;
			}
		}
		[ReadOnly]
		[SerializeField]
		private ClientProxyFuncList remote_function_list;
		private ThriftClientProxy proxy;
		/// <summary>
		/// Builds the transport and protocol from the stored settings and a new empty function
		/// list. The client is then wrapped in a ThriftClientProxy that is set back on it; the
		/// transport is not opened here.
		/// </summary>
		private object new_client()
		{
			transport = UnityThriftExtension.GetClientTransport(transportType, address);
			protocol = UnityThriftExtension.GetProtocol(protocolType, transport);

			remote_function_list = new ClientProxyFuncList();
			ConstructorInfo constructor = clientType.Type.GetConstructor(new Type[] {typeof (TProtocol)});

			ClientProxy client = constructor.Invoke(new object[] { protocol }) as ClientProxy;

			proxy = new ThriftClientProxy(client, protocol, address, remote_function_list);
			client.SetProxy(proxy);

			return client;
		}

		/// <summary>
		/// The client is built before registration, so a duplicate address throws only after a
		/// client exists. Callers must remove any old entry first, as the reconfiguring Get does.
		/// </summary>
		protected override object initialize()
		{
			currentClient = new_client();

			if (_clientBehaviours.ContainsKey(address))
				throw new InvalidOperationException("Client Already Exists!");
			else
				_clientBehaviours.Add(address, this);

			initialized = true;

			return currentClient;
		}

		protected void close()
		{
			CloseTmpConnection(transport);
		}
		/// <summary>
		/// Replaces the entry with null rather than dropping it, so Get, Validate and ValidateOnce
		/// see the quit marker during shutdown and build no new client.
		/// </summary>
		private void OnApplicationQuit()
		{
			if (_clientBehaviours != null && _clientBehaviours.ContainsKey(address))
			{
				_clientBehaviours.Remove(address);
				_clientBehaviours.Add(address, null);
			}
			else
			{
				UnityThriftLogging.LogError("Client Type "+clientType.Type.Name+" does not initialized correctly!");
			}

			UnityThriftLogging.Log("Closing client connection " + address);
			close();
			UnityThriftLogging.Log("Closed client connection " + address);
		}
	}
}
