/*
 * Holds the two ends of a multicast link set up by UnityThriftMulticast. The server end keeps its
 * own handler and a list of clients; a scheduled CheckNewConfig call adds one client whenever the
 * hub returns a config, and ForEachClient runs an action on each client. The client end keeps a
 * handler and looks up its default client on each access.
 */
using System;
using System.Collections.Generic;
using Thrift.Configuration;
using Thrift.Proxy;
using Thrift.Transport;
using UnityEngine;

namespace Thrift.Unity.Multicast
{
	public class MulticastServer<C, H>
		where C : ClientProxy
		where H : HandlerProxy
	{
		public H Handler { get; protected internal set; }
		protected internal List<C> Clients { get; set; }
		public void ForEachClient(Action<C> func)
		{
			if (Clients != null)
			{
				for (int i = 0; i < Clients.Count; i++)
				{
					func(Clients[i]);
				}
			}
		}

		/// <summary>
		/// A null config means nothing new, so the list is left untouched and stays null until the
		/// first config arrives.
		/// </summary>
		internal void CheckNewConfig()
		{
			ConnectionConfig config = UnityThriftMulticast.GetMulticastConfig(
				UnityThriftBase.GetAddress(typeof (H)), typeof (C), true);
			if (config != null)
			{
				C newClient = UnityThriftClient.Get<C>(config.Address, config.ServerPriority, config.ServerType, config.TransportType, config.ProtocolType,
				                                       config.ServerTimeout, config.ClientTimeout);
				UnityThriftLogging.Log("Create Multicast Server side Client: Client["+typeof (C)+"], Handler["+typeof (H)+"]");
				if (Clients == null) Clients = new List<C>();
				Clients.Add(newClient);
			}
		}

		internal MulticastServer()
		{
		}
	}

	public class MulticastClient<C, H> where C : ClientProxy where H : HandlerProxy
	{
		public H Handler { get; protected internal set; }
		public C Client
		{
			get
			{
				return UnityThriftClient.Get<C>();
			}
		}
		internal MulticastClient()
		{
		}
	}
}
