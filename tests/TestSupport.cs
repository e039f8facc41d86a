using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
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
