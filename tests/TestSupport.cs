using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Hub;
using Thrift.Configuration;
using Thrift.Unity;
using UnityEngine;

namespace UnityThrift.Tests
{
	/// <summary>
	/// A hub handler that answers from its arguments and records the thread it ran on.
	/// </summary>
	public class EchoHub : ConnectionConfigRequest.Handler
	{
		public Thread lastThread;

		public override ConnectionConfig GetConnectionConfig(string typeName, int processId, List<string> functionList, string extraInfo)
		{
			lastThread = Thread.CurrentThread;
			return new ConnectionConfig(typeName + "@" + processId, TransportType.Socket, ProtocolType.JSON, ServerType.Threaded, ServerPriority.High, functionList.Count, processId);
		}

		public override ConnectionConfig GetMulticastConnectionConfig(string mainConnectionAddress, string typeName, bool isClient, int processId, List<string> functionList, string extraInfo)
		{
			lastThread = Thread.CurrentThread;
			return isClient ? null : GetConnectionConfig(mainConnectionAddress + "/" + typeName, processId, functionList, extraInfo);
		}
	}

	/// <summary>
	/// Hosts the hub's default server in another application domain, which has statics and an
	/// engine thread of its own, as a hub program would in another process.
	/// </summary>
	public class HubHost : MarshalByRefObject
	{
		private volatile bool stopping;
		private Thread engine;

		/// <summary>
		/// Starts a hub in a new domain of this process; the domain is left loaded.
		/// </summary>
		public static HubHost Start(TransportType transport, string address)
		{
			var domain = AppDomain.CreateDomain("hub", null, AppDomain.CurrentDomain.SetupInformation);
			var host = (HubHost)domain.CreateInstanceAndUnwrap(typeof(HubHost).Assembly.FullName, typeof(HubHost).FullName);
			host.Run(transport, address);
			return host;
		}

		public void Run(TransportType transport, string address)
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

	/// <summary>
	/// The test thread plays the engine: it creates servers and runs frames while a worker calls.
	/// Every test ends with Engine.Quit().
	/// </summary>
	public abstract class EngineTest : IDisposable
	{
		private static readonly HashSet<int> usedPorts = new HashSet<int>();

		protected static string FreeAddress()
		{
			while (true)
			{
				var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
				listener.Start();
				int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
				listener.Stop();
				if (usedPorts.Add(port))
					return "127.0.0.1:" + port;
			}
		}

		/// <summary>
		/// Runs call on a worker thread while this thread runs frames, and returns its result.
		/// </summary>
		protected static T CallOnWorker<T>(Func<T> call, int timeoutMs = 5000)
		{
			T result = default(T);
			Exception error = null;
			var worker = new Thread(() =>
			{
				try
				{
					result = call();
				}
				catch (Exception ex)
				{
					error = ex;
				}
			});
			worker.IsBackground = true;
			worker.Start();
			RunFramesUntil(() => !worker.IsAlive, timeoutMs);
			if (worker.IsAlive)
				throw new TimeoutException("The call did not return");
			if (error != null)
				throw new AggregateException(error);
			return result;
		}

		/// <summary>
		/// True once a call of client is answered, trying for about two seconds.
		/// </summary>
		protected static bool Answers(ConnectionConfigRequest.Client client)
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

		/// <summary>
		/// The thread that serves the server at address.
		/// </summary>
		protected static Thread ServingThread(string address)
		{
			var servers = (Dictionary<string, UnityThriftServer>)typeof(UnityThriftServer).GetField("_handlers", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
			return (Thread)typeof(UnityThriftServer).GetField("serverThread", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(servers[address]);
		}

		protected static bool RunFramesUntil(Func<bool> done, int timeoutMs = 5000)
		{
			var watch = Stopwatch.StartNew();
			while (!done())
			{
				if (watch.ElapsedMilliseconds > timeoutMs)
					return false;
				Engine.RunFrame();
				Thread.Sleep(1);
			}
			return true;
		}

		/// <summary>
		/// Runs action with standard error captured, and returns what was written.
		/// </summary>
		protected static string CaptureError(Action action)
		{
			var previous = Console.Error;
			var captured = new StringWriter();
			Console.SetError(TextWriter.Synchronized(captured));
			try
			{
				action();
			}
			finally
			{
				Console.SetError(previous);
			}
			return captured.ToString();
		}

		public virtual void Dispose()
		{
			Engine.Quit();
			UnityThriftBase.GroupTransform = null;
			UnityThriftLogging.DisableUnityLogging();
		}
	}
}
