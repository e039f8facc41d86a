/*
 * Shared base for Unity components that act as Thrift clients or handlers. Per-type connection
 * settings (address, transport, protocol, server kind, priority, timeouts) are fetched from a
 * central hub and cached in static tables keyed by an upper-case service name. GetTypeUpperName
 * derives that name from the proxy type, and GetFuncList lists the type's public instance methods.
 * GetConfigofType fetches a ConnectionConfig from the default in-process server when this process
 * is the hub, or through the default client otherwise. Each Get* accessor reads the cache and, on
 * a miss, fetches once and re-reads. UnityThriftLogging forwards messages to optional static
 * delegates.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Thrift.Configuration;
using Thrift.Extension;
using Thrift.Proxy;
using Thrift.Transport;
using UnityEngine;

namespace Thrift.Unity
{
	public abstract class UnityThriftBase : MonoBehaviour
	{
		/// <summary>
		/// Cache for GetTypeUpperName, keyed by the proxy type.
		/// </summary>
		protected static Dictionary<Type, string> _typeUpperNameTable = new Dictionary<Type, string>();
		protected static Dictionary<Type, List<string>> _funcListTable = new Dictionary<Type, List<string>>();
		/// <summary>
		/// Configs are keyed by upper-case service name, so different types that map to the same
		/// name share one entry.
		/// </summary>
		protected static Dictionary<string, ConnectionConfig> _configTable = new Dictionary<string, ConnectionConfig>();

		private static Transform groupTransform;

		public static Transform GroupTransform
		{
			get { return groupTransform; }
			set { 
				if (groupTransform == value)
				{
					// don't do the assignment at all if they are the same
					return;
				}

				groupTransform = value;
			}
		}

		/// <summary>
		/// Windows API import; the current process id is sent with each config request.
		/// </summary>
		[DllImport("Kernel32.dll")]
		internal static extern uint GetCurrentProcessId();

		[Header("Use code to generate")]
		[Header("Do not manually attach to GameObject")]
		[Header("")]
		[ReadOnly]
		public string address;
		[ReadOnly]
		public TransportType transportType;
		[ReadOnly]
		public ProtocolType protocolType;
		[ReadOnly]
		public ServerType serverType;

		[ReadOnly]
		public ServerPriority serverPriority = ServerPriority.Normal;
		[ReadOnly]
		[SerializeField]
		protected int serverTimeoutInMilliSeconds = 5000;
		[ReadOnly]
		[SerializeField]
		protected long serverTimeoutInTicks = 5000000L;
		[ReadOnly]
		[SerializeField]
		protected int clientTimeoutInMilliSeconds = 500;
		[ReadOnly]
		[SerializeField]
		protected long clientTimeoutInTicks = 500000L;

		protected abstract object initialize();

		protected abstract void CheckInitialize();

		/// <summary>
		/// For a HandlerProxy type the name comes from its base type's full name, and for a
		/// ClientProxy type from its own full name; HandlerProxy is tested first. Text from the
		/// first '+' onward is dropped and the last dot-separated part is upper-cased, so
		/// "Game.Services.Chat+Client" gives "CHAT". Any other type throws
		/// InvalidOperationException, and successful results are cached.
		/// </summary>
		public static string GetTypeUpperName(Type t)
		{
			string upperName;
			if (_typeUpperNameTable.TryGetValue(t, out upperName))
			{
				return upperName;
			}

			if (typeof(HandlerProxy).IsAssignableFrom(t))
			{
				var typeFullName = t.BaseType.FullName.Split('+')[0];
				var nameComponents = typeFullName.Split('.');
				upperName = nameComponents[nameComponents.Length - 1].ToUpper();
				_typeUpperNameTable.Add(t, upperName);
				return upperName;
			}

			if (typeof(ClientProxy).IsAssignableFrom(t))
			{
				var typeFullName = t.FullName.Split('+')[0];
				var nameComponents = typeFullName.Split('.');
				upperName = nameComponents[nameComponents.Length - 1].ToUpper();
				_typeUpperNameTable.Add(t, upperName);
				return upperName;
			}

			throw new InvalidOperationException("Unknown Type use Unity Thrift Framework!");
		}

		/// <summary>
		/// Collects the names of the public instance methods, inherited ones included, in
		/// reflection order; each overload adds its own entry, so a name can appear more than once.
		/// The list is cached per type.
		/// </summary>
		protected internal static List<string> GetFuncList(Type t)
		{
			if (_funcListTable.ContainsKey(t))
			{
				return _funcListTable[t];
			}
			var infos = t.GetMethods(BindingFlags.Instance | BindingFlags.Public);
			List<string> funcList = new List<string>();
			for (int i = 0; i < infos.Length; i++)
				funcList.Add(infos[i].Name);

			_funcListTable.Add(t, funcList);
			return funcList;
		}

		/// <summary>
		/// Returns true when a config for the type's name is already cached or has just been
		/// fetched, and false when no server or client is available or the request fails.
		/// </summary>
		protected internal static bool GetConfigofType(Type t)
		{
			if (CentralConnectionConfig.config.IsCentralHub)
			{
				var service = UnityThriftServer.GetDefaultServer();
				if (service != null)
				{
					var typeName = GetTypeUpperName(t);
					if (!_configTable.ContainsKey(typeName))
					{
						// In hub mode GetConnectionConfig is called through reflection with the
						// name, process id, method list and a null fourth argument. The result is
						// cast with as, so a non-ConnectionConfig result is stored as null.
						var getConfigMethod = service.GetType().GetMethod("GetConnectionConfig", BindingFlags.Instance | BindingFlags.Public);
						var config = getConfigMethod.Invoke(service, new object[] { typeName, (int)GetCurrentProcessId(), GetFuncList(t), null }) as ConnectionConfig;
						_configTable.Add(typeName, config);
						return true;
					}
					else
					{
						return true;
					}
				}
				else
				{
					return false;
				}
			}
			else
			{
				// Failing to get the default client is logged and reported as false rather than
				// thrown; only TTransportException is caught here.
				ConnectionConfigRequest.Client client = null;
				try
				{ 
					client = UnityThriftClient.GetDefaultClient();
				}
				catch (TTransportException ex)
				{
					UnityThriftLogging.Log(ex.Message);
					return false;
				}
				if (client != null)
				{
					var typeName = GetTypeUpperName(t);
					if (!_configTable.ContainsKey(typeName))
					{
						// A failed request is logged with the central address and transport and
						// leaves the table unchanged, so the next access tries again.
						if (client.TryGetConnectionConfig(typeName, (int)GetCurrentProcessId(), GetFuncList(t), null, out ConnectionConfig config))
						{
							_configTable.Add(typeName, config);
							return true;
						}
						else
						{
							UnityThriftLogging.LogError("Request Connection Configuration from " + CentralConnectionConfig.config.Address +
							                            " with transport " + CentralConnectionConfig.config.TransportType.ToString() +
							                            " failed!");
							return false;
						}
					}
					else
					{
						return true;
					}
				}
				else
				{
					return false;
				}
			}
		}

		#region Address
		/// <summary>
		/// Every accessor below follows the same pattern: a cache hit returns at once. On a miss it
		/// calls GetConfigofType and recurses once, and that call finds the entry just added,
		/// because every true result leaves one in the table. If fetching fails it throws
		/// InvalidOperationException naming the service.
		/// </summary>
		internal static string GetAddress(Type t)
		{
			if (_configTable.ContainsKey(GetTypeUpperName(t)))
			{
				return _configTable[GetTypeUpperName(t)].Address;
			}
			else if (GetConfigofType(t))
			{
				return GetAddress(t);
			}
			else
			{
				throw new InvalidOperationException("Request Config for Communication failed for " + GetTypeUpperName(t));
			}
		}
		#endregion

		#region Priority
		/// <summary>
		/// Same cache-then-fetch pattern as GetAddress, returning the server priority.
		/// </summary>
		internal static ServerPriority GetPriority(Type t)
		{
			if (_configTable.ContainsKey(GetTypeUpperName(t)))
			{
				return _configTable[GetTypeUpperName(t)].ServerPriority;
			}
			else if (GetConfigofType(t))
			{
				return GetPriority(t);
			}
			else
			{
				throw new InvalidOperationException("Request Config for Communication failed for " + GetTypeUpperName(t));
			}
		}
		#endregion

		#region ServerType
		/// <summary>
		/// Same pattern, returning the configured server kind.
		/// </summary>
		internal static ServerType GetServerType(Type t)
		{
			if (_configTable.ContainsKey(GetTypeUpperName(t)))
			{
				return _configTable[GetTypeUpperName(t)].ServerType;
			}
			else if (GetConfigofType(t))
			{
				return GetServerType(t);
			}
			else
			{
				throw new InvalidOperationException("Request Config for Communication failed for " + GetTypeUpperName(t));
			}
		}
		#endregion

		#region TransportType
		/// <summary>
		/// Same pattern, returning the configured transport type.
		/// </summary>
		internal static TransportType GetTransportType(Type t)
		{
			if (_configTable.ContainsKey(GetTypeUpperName(t)))
			{
				return _configTable[GetTypeUpperName(t)].TransportType;
			}
			else if (GetConfigofType(t))
			{
				return GetTransportType(t);
			}
			else
			{
				throw new InvalidOperationException("Request Config for Communication failed for " + GetTypeUpperName(t));
			}
		}
		#endregion

		#region ProtocolType
		/// <summary>
		/// Same pattern, returning the configured protocol type.
		/// </summary>
		internal static ProtocolType GetProtocolType(Type t)
		{
			if (_configTable.ContainsKey(GetTypeUpperName(t)))
			{
				return _configTable[GetTypeUpperName(t)].ProtocolType;
			}
			else if (GetConfigofType(t))
			{
				return GetProtocolType(t);
			}
			else
			{
				throw new InvalidOperationException("Request Config for Communication failed for " + GetTypeUpperName(t));
			}
		}
		#endregion

		#region ServerTimeout
		/// <summary>
		/// Same pattern; the timeout is returned as stored in the config, with no unit conversion.
		/// </summary>
		internal static int GetServerTimeout(Type t)
		{
			if (_configTable.ContainsKey(GetTypeUpperName(t)))
			{
				return _configTable[GetTypeUpperName(t)].ServerTimeout;
			}
			else if (GetConfigofType(t))
			{
				return GetServerTimeout(t);
			}
			else
			{
				throw new InvalidOperationException("Request Config for Communication failed for " + GetTypeUpperName(t));
			}
		}
		#endregion

		#region ClientTimeout
		/// <summary>
		/// Same pattern for the client timeout, again returned unconverted.
		/// </summary>
		internal static int GetClientTimeout(Type t)
		{
			if (_configTable.ContainsKey(GetTypeUpperName(t)))
			{
				return _configTable[GetTypeUpperName(t)].ClientTimeout;
			}
			else if (GetConfigofType(t))
			{
				return GetClientTimeout(t);
			}
			else
			{
				throw new InvalidOperationException("Request Config for Communication failed for " + GetTypeUpperName(t));
			}
		}
		#endregion
	}

	/// <summary>
	/// Static logging relay in which each Log method forwards only when a handler is attached, so
	/// with no handlers attached messages are dropped silently.
	/// </summary>
	public class UnityThriftLogging
	{
		public delegate void LoggingFunc(string msg);

		public delegate void LogExceptionFunc(Exception ex);

		public static event LoggingFunc LogDelegate;

		public static event LoggingFunc LogWarningDelegate;

		public static event LoggingFunc LogErrorDelegate;

		public static event LogExceptionFunc LogExceptionDelegate;

		public static void Log(string msg)
		{
			if (LogDelegate != null)
			{
				LogDelegate(msg);
			}
		}

		public static void LogWarning(string msg)
		{
			if (LogWarningDelegate != null)
			{
				LogWarningDelegate(msg);
			}
		}

		public static void LogError(string msg)
		{
			if (LogErrorDelegate != null)
			{
				LogErrorDelegate(msg);
			}
		}

		public static void LogException(Exception ex)
		{
			if (LogExceptionDelegate != null)
			{
				LogExceptionDelegate(ex);
			}
		}

		/// <summary>
		/// Assigning from inside the class replaces any handlers added earlier with += instead of
		/// adding to them.
		/// </summary>
		public static void EnableUnityLogging()
		{
			LogDelegate = UnityEngine.Debug.Log;
			LogWarningDelegate = UnityEngine.Debug.LogWarning;
			LogErrorDelegate = UnityEngine.Debug.LogError;
			LogExceptionDelegate = UnityEngine.Debug.LogException;
		}

		/// <summary>
		/// Clears all four events, including handlers attached by other code.
		/// </summary>
		public static void DisableUnityLogging()
		{
			LogDelegate = null;
			LogWarningDelegate = null;
			LogErrorDelegate = null;
			LogExceptionDelegate = null;
		}
	}
}
