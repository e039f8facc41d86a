/*
 * Checks how long servers, clients and sessions live. A client whose heartbeat fails is replaced,
 * and validation recovers when its server comes back. A session that sends nothing is ended after
 * the server timeout, while a pinging client keeps its own. Getting an address again with new
 * settings replaces the server and client, and Engine.Quit stops serving threads, frees ports and
 * retires client addresses. EventRecorder counts TServerEventHandler callbacks, which come from
 * server threads while the test thread reads the counts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Thrift.Configuration;
using Thrift.Protocol;
using Thrift.Server;
using Thrift.Transport;
using Thrift.Unity;
using UnityEngine;
using Xunit;

namespace UnityThrift.Tests
{
	public class LifetimeTests : EngineTest
	{
		/// <summary>
		/// Counts the server events it receives, by name.
		/// </summary>
		private class EventRecorder : TServerEventHandler
		{
			/// <summary>
			/// Server threads write and the test thread reads, so both sides lock this dictionary.
			/// </summary>
			private readonly Dictionary<string, int> counts = new Dictionary<string, int>();

			public int Count(string name)
			{
				lock (counts)
				{
					int count;
					return counts.TryGetValue(name, out count) ? count : 0;
				}
			}

			private void Record(string name)
			{
				lock (counts)
				{
					// Count takes the same lock again from inside it; C# locks are re-entrant on
					// one thread, so this does not block.
					counts[name] = Count(name) + 1;
				}
			}

			public void preServe() { Record("preServe"); }

			/// <summary>
			/// The returned context is null, and it is passed back to the later callbacks.
			/// </summary>
			public object createContext(TProtocol input, TProtocol output) { Record("createContext"); return null; }

			public void deleteContext(object serverContext, TProtocol input, TProtocol output) { Record("deleteContext"); }

			public void processContext(object serverContext, TTransport transport) { Record("processContext"); }

			public void routineContext(object serverContext) { Record("routineContext"); }
		}

		/// <summary>
		/// A threaded socket server for EchoHub whose protocol and server timeout are chosen by the
		/// test; events may be null.
		/// </summary>
		private static EchoHub Serve(string address, ProtocolType protocol, int serverTimeout, TServerEventHandler events = null)
		{
			return UnityThriftServer.Get<EchoHub>(address, ServerPriority.Normal, ServerType.Threaded, TransportType.Socket, protocol, serverTimeout, 500, events);
		}

		private static ConnectionConfigRequest.Client Connect(string address, ProtocolType protocol, int clientTimeout)
		{
			// Only the client timeout and protocol vary; the server-side values are fixed at 5000
			// and 500.
			return UnityThriftClient.Get<ConnectionConfigRequest.Client>(address, ServerPriority.Normal, ServerType.Threaded, TransportType.Socket, protocol, 5000, clientTimeout);
		}

		[Fact]
		public void FailedHeartbeatRebuildsTheClientAndValidateReconnects()
		{
			string address = FreeAddress();
			// The hub runs in another domain, so stopping it closes the server side under this
			// client.
			var hub = HubHost.Start(TransportType.Socket, address);
			var client = Connect(address, ProtocolType.Binary, 100);
			Assert.True(Answers(client));

			hub.Stop();
			// Frames run until Get for the address returns a new instance, which shows the client
			// was rebuilt after its heartbeat failed.
			Assert.True(RunFramesUntil(() => !ReferenceEquals(client, UnityThriftClient.Get<ConnectionConfigRequest.Client>(address))));
			Assert.False(UnityThriftClient.Validate<ConnectionConfigRequest.Client>(address, true));

			hub = HubHost.Start(TransportType.Socket, address);
			try
			{
				// After the restart, validation turns true again within the frame loop.
				Assert.True(RunFramesUntil(() => UnityThriftClient.Validate<ConnectionConfigRequest.Client>(address, true)));
				Assert.True(Answers(UnityThriftClient.Get<ConnectionConfigRequest.Client>(address)));
			}
			finally
			{
				Engine.Quit();
				hub.Stop();
			}
		}

		[Fact]
		public void IdleSessionIsEndedAndAPingingOneKept()
		{
			string address = FreeAddress();
			var events = new EventRecorder();
			var logs = new List<string>();
			UnityThriftLogging.LogDelegate += message => { lock (logs) logs.Add(message); };
			// A 300 ms server timeout ends idle sessions quickly.
			Serve(address, ProtocolType.Binary, 300, events);
			var pinging = Connect(address, ProtocolType.Binary, 100);
			Assert.True(Answers(pinging));

			// A bare socket that opens and never sends forms the idle session; the port is the
			// part after the colon.
			var idle = new TSocket("127.0.0.1", int.Parse(address.Split(':')[1]));
			idle.Open();
			// The idle session is ended within three seconds, and its context is deleted.
			Assert.True(RunFramesUntil(() => events.Count("deleteContext") == 1, 3000));
			// Frames run for 600 ms more, twice the server timeout, to show the pinging session is
			// not ended as well.
			RunFramesUntil(() => false, 600);

			lock (logs)
				Assert.Contains("EchoHub Cancel Connection with Inactive Client!", logs);
			Assert.Equal(1, events.Count("deleteContext"));
			// The pinging client is the same instance, so it was never rebuilt.
			Assert.Same(pinging, UnityThriftClient.Get<ConnectionConfigRequest.Client>(address));
			Assert.True(Answers(pinging));
			foreach (var name in new[] { "preServe", "createContext", "processContext", "routineContext" })
				Assert.NotEqual(0, events.Count(name));
			idle.Close();
		}

		[Fact]
		public void NewSettingsRebuildTheServerAndTheClient()
		{
			string address = FreeAddress();
			var first = Serve(address, ProtocolType.Binary, 5000);
			var client = Connect(address, ProtocolType.Binary, 500);
			Assert.True(Answers(client));
			first.lastThread = null;

			// Same address, JSON instead of binary: both Get calls return new objects in place of
			// the old ones.
			var second = Serve(address, ProtocolType.JSON, 5000);
			var rebuilt = Connect(address, ProtocolType.JSON, 500);

			Assert.NotSame(first, second);
			Assert.NotSame(client, rebuilt);
			Assert.True(Answers(rebuilt));
			// first.lastThread stays null, so the call reached only the new server.
			Assert.Null(first.lastThread);
			Assert.Same(Thread.CurrentThread, second.lastThread);
		}

		[Fact]
		public void QuitStopsServersAndRetiresClientAddresses()
		{
			string address = FreeAddress();
			var logs = new List<string>();
			UnityThriftLogging.LogDelegate += message => { lock (logs) logs.Add(message); };
			Serve(address, ProtocolType.Binary, 5000);
			Assert.True(Answers(Connect(address, ProtocolType.Binary, 500)));
			// The serving thread is read before Quit, which removes the server.
			var serving = ServingThread(address);

			Engine.Quit();

			Assert.True(serving.Join(2000));
			lock (logs)
				Assert.Contains("EchoHub Stop Listening", logs);
			// Binding the port throws if it is still held, so this passing shows the server
			// released it.
			var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, int.Parse(address.Split(':')[1]));
			listener.Start();
			listener.Stop();
			// After Quit, the client address is gone: Get with only the address returns null, and
			// validation fails.
			Assert.Null(UnityThriftClient.Get<ConnectionConfigRequest.Client>(address));
			Assert.False(UnityThriftClient.Validate<ConnectionConfigRequest.Client>(address));
		}
	}
}
