/*
 * Checks servers and clients over named pipes. A call is answered on the test thread, and the
 * three validation calls pass while a server listens and fail while none does. Engine.Quit ends a
 * server's serving thread even when it is only waiting for a connection. Each test uses a new pipe
 * name from FreePipe.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Thrift.Configuration;
using Thrift.Transport;
using Thrift.Unity;
using UnityEngine;
using Xunit;

namespace UnityThrift.Tests
{
	public class NamedPipeTests : EngineTest
	{
		private static string FreePipe()
		{
			// A GUID makes the name unique, so no test meets a pipe left by another.
			return "UnityThriftTest." + Guid.NewGuid().ToString("N");
		}

		[Fact]
		public void PipeCallIsAnsweredAndValidated()
		{
			string address = FreePipe();
			var server = UnityThriftServer.Get<EchoHub>(address, ServerPriority.Normal, ServerType.Threaded, TransportType.NamedPipe, ProtocolType.JSON, 5000, 500);
			var client = UnityThriftClient.Get<ConnectionConfigRequest.Client>(address, ServerPriority.Normal, ServerType.Threaded, TransportType.NamedPipe, ProtocolType.JSON, 5000, 500);

			Assert.True(Answers(client));
			Assert.Same(Thread.CurrentThread, server.lastThread);
			Assert.True(UnityThriftClient.Validate<ConnectionConfigRequest.Client>(address));
			Assert.True(UnityThriftClient.ValidateOnce<ConnectionConfigRequest.Client>(address));
			// ValidateFunction is true for a function the server lists and false for a name it
			// does not.
			Assert.True(UnityThriftClient.ValidateFunction<ConnectionConfigRequest.Client>(address, "TryGetConnectionConfig", false));
			Assert.False(UnityThriftClient.ValidateFunction<ConnectionConfigRequest.Client>(address, "NoSuchFunction", false));
		}

		[Fact]
		public void ValidationWithNobodyListeningIsFalse()
		{
			string address = FreePipe();
			// A client with no server behind it; each validation must then return false, not
			// throw.
			UnityThriftClient.Get<ConnectionConfigRequest.Client>(address, ServerPriority.Normal, ServerType.Threaded, TransportType.NamedPipe, ProtocolType.Binary, 5000, 500);

			Assert.False(UnityThriftClient.Validate<ConnectionConfigRequest.Client>(address));
			Assert.False(UnityThriftClient.ValidateOnce<ConnectionConfigRequest.Client>(address));
			Assert.False(UnityThriftClient.ValidateFunction<ConnectionConfigRequest.Client>(address, "TryGetConnectionConfig", false));
		}

		[Fact]
		public void QuitStopsAServerWaitingToAccept()
		{
			string address = FreePipe();
			UnityThriftServer.Get<EchoHub>(address, ServerPriority.Normal, ServerType.Threaded, TransportType.NamedPipe, ProtocolType.Binary, 5000, 500);
			var probe = new TNamedPipeClientTransport(address);
			// The server may need frames before its pipe exists, so the probe retries once per
			// frame until it opens.
			Assert.True(RunFramesUntil(() =>
			{
				try { probe.Open(); } catch (TTransportException) { }
				return probe.IsOpen;
			}));
			// The probe closes first, so the server is again waiting for a connection when the
			// engine quits.
			probe.Close();
			var serving = ServingThread(address);

			Engine.Quit();

			Assert.True(serving.Join(2000));
			// With the server gone, nothing accepts on the pipe, and opening it throws.
			Assert.Throws<TTransportException>(() => probe.Open());
		}
	}
}
