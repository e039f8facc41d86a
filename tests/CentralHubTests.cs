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
	/// <summary>
	/// Hosts the hub's default server in another application domain, which has statics and an
	/// engine thread of its own, as a hub program would in another process.
	/// </summary>
	public class HubHost : MarshalByRefObject
	{
		private volatile bool stopping;
		private Thread engine;

		public void Start(TransportType transport, string address)
		{
			var started = new ManualResetEvent(false);
			engine = new Thread(() =>
			{
				var hub = CentralConnectionConfig.config = new CentralHubConfig(true, "Hub.CentralHub, Hub", address, ServerPriority.Normal, ServerType.Threaded, transport, ProtocolType.Binary, 5000, 500);
				UnityThriftServer.Get<CentralHub>(hub.Address, hub.ServerPriority, hub.ServerType, hub.TransportType, hub.ProtocolType, hub.ServerTimeout, hub.ClientTimeout);
				started.Set();
				while (!stopping)
				{
					Engine.RunFrame();
					Thread.Sleep(1);
				}
				Engine.Quit();
			});
			engine.Start();
			started.WaitOne();
		}

		public void Stop()
		{
			stopping = true;
			engine.Join();
		}
	}

	public class CentralHubTests : EngineTest
	{
		/// <summary>
		/// Points the framework at a new hub and forgets what earlier hubs assigned.
		/// </summary>
		private static void UseHub(bool isCentralHub, TransportType transport, string address)
		{
			CentralConnectionConfig.config = new CentralHubConfig(isCentralHub, "Hub.CentralHub, Hub", address, ServerPriority.Normal, ServerType.Threaded, transport, ProtocolType.Binary, 5000, 500);
			var tables = new[]
			{
				typeof(UnityThriftBase).GetField("_configTable", BindingFlags.Static | BindingFlags.NonPublic),
				typeof(CentralHub).GetField("serviceConfigs", BindingFlags.Static | BindingFlags.NonPublic),
				typeof(CentralHub).GetField("multicastConfigs", BindingFlags.Static | BindingFlags.NonPublic)
			};
			foreach (var table in tables)
				((IDictionary)table.GetValue(null)).Clear();
		}

		private static bool AnswersUntil(ConnectionConfigRequest.Client client)
		{
			return CallOnWorker(() =>
			{
				ConnectionConfig answer;
				for (int i = 0; i < 100; i++)
				{
					if (client.TryGetConnectionConfig("PLAYER", 1, new List<string>(), null, out answer))
						return true;
					Thread.Sleep(20);
				}
				return false;
			});
		}

		[Fact]
		public void HubInThisProcessLetsServerAndClientMeet()
		{
			UseHub(true, TransportType.Socket, FreeAddress());

			var server = UnityThriftServer.Get<EchoHub>();
			var client = UnityThriftClient.Get<ConnectionConfigRequest.Client>();

			Assert.Same(server, UnityThriftServer.Get<EchoHub>(ServerPriority.High));
			Assert.True(AnswersUntil(client));
			Assert.Same(Thread.CurrentThread, server.lastThread);
			Assert.True(UnityThriftClient.Validate<ConnectionConfigRequest.Client>());
			Assert.True(UnityThriftClient.ValidateOnce<ConnectionConfigRequest.Client>());
			Assert.True(UnityThriftClient.ValidateFunction<ConnectionConfigRequest.Client>("TryGetConnectionConfig"));
		}

		[Fact]
		public void HubOverTheWireIsAskedAndADownHubRefuses()
		{
			string hubAddress = "UnityThriftTestHub." + Guid.NewGuid().ToString("N");
			UseHub(false, TransportType.NamedPipe, hubAddress);

			Assert.False(UnityThriftClient.ValidateCentralHub());
			Assert.Throws<InvalidOperationException>(() => UnityThriftClient.Get<ConnectionConfigRequest.Client>());

			var domain = AppDomain.CreateDomain("hub", null, AppDomain.CurrentDomain.SetupInformation);
			var host = (HubHost)domain.CreateInstanceAndUnwrap(typeof(HubHost).Assembly.FullName, typeof(HubHost).FullName);
			host.Start(TransportType.NamedPipe, hubAddress);
			try
			{
				Assert.True(RunFramesUntil(UnityThriftClient.ValidateCentralHub));
				var server = UnityThriftServer.Get<EchoHub>();
				var client = UnityThriftClient.Get<ConnectionConfigRequest.Client>();

				Assert.True(AnswersUntil(client));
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
		}

		[Fact]
		public void MulticastServerAndClientReachEachOther()
		{
			UseHub(true, TransportType.NamedPipe, "UnityThriftTestHub." + Guid.NewGuid().ToString("N"));

			var server = UnityThriftMulticast.GetServer<ConnectionConfigRequest.Client, EchoHub>();
			var client = UnityThriftMulticast.GetClient<ConnectionConfigRequest.Client, EchoHub>();
			var reached = new List<ConnectionConfigRequest.Client>();
			Assert.True(RunFramesUntil(() =>
			{
				reached.Clear();
				server.ForEachClient(reached.Add);
				return reached.Count == 1;
			}));

			Assert.True(AnswersUntil(reached[0]));
			Assert.NotNull(client.Handler.lastThread);
			Assert.Null(server.Handler.lastThread);
			Assert.True(AnswersUntil(client.Client));
			Assert.NotNull(server.Handler.lastThread);
		}
	}
}
