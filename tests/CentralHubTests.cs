/*
 * Checks that servers and clients find each other through a central hub. The hub is either run by
 * this process itself or reached over a named pipe in another application domain, and multicast
 * pairs are checked as well. UseHub sets the shared hub settings and empties three static tables,
 * so that addresses from earlier tests cannot leak in. The test thread runs the engine's frames
 * while Answers and CallOnWorker place calls from a worker thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Hub;
using Thrift.Configuration;
using Thrift.Unity;
using Thrift.Unity.Multicast;
using UnityEngine;
using Xunit;

namespace UnityThrift.Tests
{
	public class CentralHubTests : EngineTest
	{
		/// <summary>
		/// Points the framework at a new hub and forgets what earlier hubs assigned.
		/// </summary>
		private static void UseHub(bool isCentralHub, TransportType transport, string address)
		{
			// With true, this process is the hub and needs no HubHost; with false, it must reach a
			// hub listening at address over the given transport. The last two numbers are the
			// server and client timeouts.
			CentralConnectionConfig.config = new CentralHubConfig(isCentralHub, "Hub.CentralHub, Hub", address, ServerPriority.Normal, ServerType.Threaded, transport, ProtocolType.Binary, 5000, 500);
			// The casts to the non-generic IDictionary let one loop clear each table, whatever its
			// key and value types.
			var tables = new[]
			{
				typeof(UnityThriftBase).GetField("_configTable", BindingFlags.Static | BindingFlags.NonPublic),
				typeof(CentralHub).GetField("serviceConfigs", BindingFlags.Static | BindingFlags.NonPublic),
				typeof(CentralHub).GetField("multicastConfigs", BindingFlags.Static | BindingFlags.NonPublic)
			};
			foreach (var table in tables)
				((IDictionary)table.GetValue(null)).Clear();
		}

		[Fact]
		public void HubInThisProcessLetsServerAndClientMeet()
		{
			UseHub(true, TransportType.Socket, FreeAddress());

			var server = UnityThriftServer.Get<EchoHub>();
			var client = UnityThriftClient.Get<ConnectionConfigRequest.Client>();

			// A second request with another priority returns the first server, so the settings of
			// the first Get stand.
			Assert.Same(server, UnityThriftServer.Get<EchoHub>(ServerPriority.High));
			Assert.True(Answers(client));
			// The handler ran on the test thread, which was running frames inside CallOnWorker
			// while the worker waited.
			Assert.Same(Thread.CurrentThread, server.lastThread);
			Assert.True(UnityThriftClient.Validate<ConnectionConfigRequest.Client>());
			Assert.True(UnityThriftClient.ValidateOnce<ConnectionConfigRequest.Client>());
			Assert.True(UnityThriftClient.ValidateFunction<ConnectionConfigRequest.Client>("TryGetConnectionConfig"));
		}

		[Fact]
		public void HubOverTheWireIsAskedAndADownHubRefuses()
		{
			// A fresh pipe name keeps this hub apart from pipes that other tests still hold.
			string hubAddress = "UnityThriftTestHub." + Guid.NewGuid().ToString("N");
			UseHub(false, TransportType.NamedPipe, hubAddress);

			// No hub listens yet, so validation fails and Get throws instead of returning a
			// client.
			Assert.False(UnityThriftClient.ValidateCentralHub());
			Assert.Throws<InvalidOperationException>(() => UnityThriftClient.Get<ConnectionConfigRequest.Client>());

			var host = HubHost.Start(TransportType.NamedPipe, hubAddress);
			try
			{
				// The hub in the other domain may need several frames before this side sees it.
				Assert.True(RunFramesUntil(UnityThriftClient.ValidateCentralHub));
				var server = UnityThriftServer.Get<EchoHub>();
				var client = UnityThriftClient.Get<ConnectionConfigRequest.Client>();

				Assert.True(Answers(client));
				Assert.Same(Thread.CurrentThread, server.lastThread);
				Assert.True(UnityThriftClient.Validate<ConnectionConfigRequest.Client>());
				Assert.True(UnityThriftClient.ValidateOnce<ConnectionConfigRequest.Client>());
				Assert.True(UnityThriftClient.ValidateFunction<ConnectionConfigRequest.Client>("TryGetConnectionConfig"));
			}
			finally
			{
				// The hub's sessions end when this side's clients close, so it can then unload.
				Engine.Quit();
				host.Stop();
			}
			// Once the engine has quit and the hub is gone, a multicast client request returns
			// null instead of throwing.
			Assert.Null(UnityThriftMulticast.GetClient<ConnectionConfigRequest.Client, EchoHub>());
		}

		[Fact]
		public void MulticastServerAndClientReachEachOther()
		{
			UseHub(true, TransportType.NamedPipe, "UnityThriftTestHub." + Guid.NewGuid().ToString("N"));

			var server = UnityThriftMulticast.GetServer<ConnectionConfigRequest.Client, EchoHub>();
			var client = UnityThriftMulticast.GetClient<ConnectionConfigRequest.Client, EchoHub>();
			var reached = new List<ConnectionConfigRequest.Client>();
			// The list is rebuilt on each check because ForEachClient only reports the clients
			// connected at that moment. The loop waits for exactly one.
			Assert.True(RunFramesUntil(() =>
			{
				reached.Clear();
				server.ForEachClient(reached.Add);
				return reached.Count == 1;
			}));

			// A call from the server through its client entry reaches the client side's handler
			// only, so the server's handler is still untouched.
			Assert.True(Answers(reached[0]));
			Assert.NotNull(client.Handler.lastThread);
			Assert.Null(server.Handler.lastThread);
			// The client's own connection then reaches the server's handler, which proves that
			// traffic flows both ways.
			Assert.True(Answers(client.Client));
			Assert.NotNull(server.Handler.lastThread);
		}
	}
}
