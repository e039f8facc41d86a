/*
 * Checks calls over sockets from a generated client to a served handler. For each server type, an
 * answer is built by EchoHub on the test thread and read on a worker. A function missing from the
 * server's function list is refused on the client side, with an error logged. A raw protocol
 * message naming an unknown method gets a TApplicationException reply. CallOnWorker runs the calls
 * while the test thread runs frames.
 */
using System.Collections.Generic;
using System.Threading;
using Thrift;
using Thrift.Configuration;
using Thrift.Protocol;
using Thrift.Transport;
using Thrift.Unity;
using Xunit;

namespace UnityThrift.Tests
{
	public class ServeAndCallTests : EngineTest
	{
		/// <summary>
		/// Its function list leaves out GetMulticastConnectionConfig, so clients learn that this
		/// server lacks it.
		/// </summary>
		private class HubWithoutMulticast : ConnectionConfigRequest.Handler
		{
			public override ConnectionConfig GetConnectionConfig(string typeName, int processId, List<string> functionList, string extraInfo)
			{
				return new EchoHub().GetConnectionConfig(typeName, processId, functionList, extraInfo);
			}

			public override ConnectionConfig GetMulticastConnectionConfig(string mainConnectionAddress, string typeName, bool isClient, int processId, List<string> functionList, string extraInfo)
			{
				return null;
			}

			protected override List<string> validate_function_list()
			{
				return new List<string> { "GetConnectionConfig", "validate_ping", "validate_function_list" };
			}
		}

		/// <summary>
		/// Each case pairs a server type with a protocol, so all three server types are covered.
		/// </summary>
		[Theory]
		[InlineData(ServerType.Simple, ProtocolType.Binary)]
		[InlineData(ServerType.Threaded, ProtocolType.JSON)]
		[InlineData(ServerType.ThreadPool, ProtocolType.Binary)]
		public void SocketCallIsAnsweredOnTheMainThread(ServerType serverType, ProtocolType protocolType)
		{
			string address = FreeAddress();
			var hub = UnityThriftServer.Get<EchoHub>(address, ServerPriority.Normal, serverType, TransportType.Socket, protocolType, 5000, 500);
			var client = UnityThriftClient.Get<ConnectionConfigRequest.Client>(address, ServerPriority.Normal, serverType, TransportType.Socket, protocolType, 5000, 500);

			ConnectionConfig config = CallOnWorker(() =>
			{
				ConnectionConfig answer;
				// The first tries can fail while the server is still starting, so the worker
				// retries every 20 ms.
				while (!client.TryGetConnectionConfig("PLAYER", 42, new List<string> { "a", "b" }, null, out answer))
					Thread.Sleep(20);
				return answer;
			});

			// EchoHub's answer: Address "PLAYER@42" from type name and process id, ServerTimeout 2
			// from the two function names, ClientTimeout 42 from the process id.
			Assert.Equal("ConnectionConfig(Address: PLAYER@42, TransportType: Socket, ProtocolType: JSON, ServerType: Threaded, ServerPriority: High, ServerTimeout: 2, ClientTimeout: 42)", config.ToString());
			Assert.Same(Thread.CurrentThread, hub.lastThread);
		}

		[Fact]
		public void FunctionTheServerLacksIsRefused()
		{
			string address = FreeAddress();
			UnityThriftServer.Get<HubWithoutMulticast>(address, ServerPriority.Normal, ServerType.Threaded, TransportType.Socket, ProtocolType.Binary, 5000, 500);
			var client = UnityThriftClient.Get<ConnectionConfigRequest.Client>(address, ServerPriority.Normal, ServerType.Threaded, TransportType.Socket, ProtocolType.Binary, 5000, 500);
			ConnectionConfig config = null;
			bool refused = false;

			string errors = CaptureError(() => refused = CallOnWorker(() =>
			{
				ConnectionConfig ignored;
				// A successful first call shows the server is up before the multicast call is
				// tried.
				while (!client.TryGetConnectionConfig("PLAYER", 1, new List<string>(), null, out ignored))
					Thread.Sleep(20);
				// The refusal is reported through a false return, and config stays null.
				return !client.TryGetMulticastConnectionConfig(address, "PLAYER", false, 1, new List<string>(), null, out config);
			}));

			Assert.True(refused);
			Assert.Null(config);
			Assert.Contains("Server does not implement this function: TryGetMulticastConnectionConfig", errors);
		}

		[Fact]
		public void UnknownMethodIsAnsweredWithAnApplicationException()
		{
			string address = FreeAddress();
			UnityThriftServer.Get<EchoHub>(address, ServerPriority.Normal, ServerType.Threaded, TransportType.Socket, ProtocolType.Binary, 5000, 500);
			// A bare socket and protocol bypass the generated client, so any method name can be
			// sent.
			var socket = new TSocket("127.0.0.1", int.Parse(address.Split(':')[1]));
			var protocol = new TBinaryProtocol(socket);

			var error = CallOnWorker(() =>
			{
				while (!socket.IsOpen)
				{
					try { socket.Open(); }
					catch (TTransportException) { Thread.Sleep(20); }
				}
				// The sequence id 7 must come back in the reply.
				protocol.WriteMessageBegin(new TMessage("NoSuchMethod", TMessageType.Call, 7));
				// An empty struct serves as the argument list of the unknown call.
				new ConnectionConfigRequest.EmptyStruct().Write(protocol);
				protocol.WriteMessageEnd();
				socket.Flush();
				TMessage reply = protocol.ReadMessageBegin();
				Assert.Equal(TMessageType.Exception, reply.Type);
				Assert.Equal(7, reply.SeqID);
				// The body of an exception reply is read as a TApplicationException.
				return TApplicationException.Read(protocol);
			});
			socket.Close();

			// The server answered with UnknownMethod instead of closing the connection.
			Assert.Equal(TApplicationException.ExceptionType.UnknownMethod, error.Type);
		}
	}
}
