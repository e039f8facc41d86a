// Stand-in for the central hub program's handler, which belongs to that program and not to this
// framework: it assigns each service name its connection settings and hands out the addresses of
// multicast clients, from the hub's own settings in CentralConnectionConfig.config.
using System.Collections.Generic;
using Thrift.Configuration;

namespace Hub
{
	public class CentralHub : ConnectionConfigRequest.Handler
	{
		/// <summary>
		/// One set of tables per process, so every instance answers alike.
		/// </summary>
		private static readonly object tableLock = new object();
		private static readonly Dictionary<string, ConnectionConfig> serviceConfigs = new Dictionary<string, ConnectionConfig>();
		private static readonly Dictionary<string, Queue<ConnectionConfig>> multicastConfigs = new Dictionary<string, Queue<ConnectionConfig>>();
		private static int assignedCount;

		/// <summary>
		/// The first request for a service name assigns it a config; every later one gets the same.
		/// </summary>
		public override ConnectionConfig GetConnectionConfig(string typeName, int processId, List<string> functionList, string extraInfo)
		{
			lock (tableLock)
			{
				ConnectionConfig config;
				if (!serviceConfigs.TryGetValue(typeName, out config))
				{
					config = NewConfig(typeName);
					serviceConfigs.Add(typeName, config);
				}
				return config;
			}
		}

		/// <summary>
		/// A multicast client (isClient false) gets a new address, remembered under the main
		/// connection's address; the multicast server (isClient true) polls for the oldest one it
		/// has not been given yet, or null.
		/// </summary>
		public override ConnectionConfig GetMulticastConnectionConfig(string mainConnectionAddress, string typeName, bool isClient, int processId, List<string> functionList, string extraInfo)
		{
			lock (tableLock)
			{
				Queue<ConnectionConfig> waiting;
				if (!multicastConfigs.TryGetValue(mainConnectionAddress, out waiting))
				{
					waiting = new Queue<ConnectionConfig>();
					multicastConfigs.Add(mainConnectionAddress, waiting);
				}
				if (isClient)
				{
					return waiting.Count > 0 ? waiting.Dequeue() : null;
				}
				var config = NewConfig(typeName + "." + (assignedCount + 1));
				waiting.Enqueue(config);
				return config;
			}
		}

		/// <summary>
		/// The hub's transport and protocol; a pipe named after the hub's and the given name, or
		/// the next port after the hub's.
		/// </summary>
		private static ConnectionConfig NewConfig(string name)
		{
			var hub = CentralConnectionConfig.config;
			assignedCount++;
			string address;
			if (hub.TransportType == TransportType.NamedPipe)
			{
				address = hub.Address + "." + name;
			}
			else
			{
				var components = hub.Address.Split(':');
				address = components[0] + ":" + (int.Parse(components[1]) + assignedCount);
			}
			return new ConnectionConfig(address, hub.TransportType, hub.ProtocolType, ServerType.Threaded, ServerPriority.Normal, 5000, 500);
		}
	}
}
