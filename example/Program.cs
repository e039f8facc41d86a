using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Thrift.Configuration;
using Thrift.Unity;
using UnityEngine;

namespace Example
{
	/// <summary>
	/// Plays the engine's part: this thread is Unity's main thread and runs the frames, and a worker
	/// thread makes the call a game makes. The hub is served in this process.
	/// </summary>
	public static class Program
	{
		private const string Usage = "usage: Example.exe <socket|pipe> <hub address> [service name]";

		public static int Main(string[] args)
		{
			TransportType transport;
			if (args.Length < 2 || args.Length > 3 || !TryParseTransport(args[0], out transport))
			{
				Console.Error.WriteLine(Usage);
				return 2;
			}
			string name = args.Length == 3 ? args[2] : "PLAYER";

			CentralConnectionConfig.config = new CentralHubConfig(true, "Hub.CentralHub, Hub", args[1], ServerPriority.Normal, ServerType.Simple, transport, ProtocolType.Binary, 3000, 5000);
			UnityThriftLogging.EnableUnityLogging();

			ConnectionConfig answer = null;
			string failure = null;
			try
			{
				UnityThriftServer.Get<Hub.CentralHub>();
				var client = UnityThriftClient.Get<ConnectionConfigRequest.Client>();
				var worker = new Thread(() => failure = Ask(client, name, out answer)) { IsBackground = true };
				worker.Start();
				var clock = Stopwatch.StartNew();
				while (worker.IsAlive && clock.ElapsedMilliseconds < 7000)
				{
					Engine.RunFrame();
					Thread.Sleep(1);
				}
				if (worker.IsAlive)
					failure = "no answer within " + clock.ElapsedMilliseconds + " ms";
			}
			catch (Exception e)
			{
				failure = Describe(e);
			}

			if (failure == null)
				Console.WriteLine(name + ": " + answer);
			else
				Console.WriteLine("failed: " + failure);
			Engine.Quit();
			return failure == null ? 0 : 1;
		}

		private static bool TryParseTransport(string text, out TransportType transport)
		{
			transport = text == "pipe" ? TransportType.NamedPipe : TransportType.Socket;
			return text == "socket" || text == "pipe";
		}

		/// <summary>
		/// Asks the hub until it answers; the client refuses calls until its connection is open.
		/// Gives null when it answered, else why not.
		/// </summary>
		private static string Ask(ConnectionConfigRequest.Client client, string name, out ConnectionConfig answer)
		{
			answer = null;
			var clock = Stopwatch.StartNew();
			try
			{
				while (!client.TryGetConnectionConfig(name, Process.GetCurrentProcess().Id, new List<string>(), null, out answer))
				{
					if (clock.ElapsedMilliseconds > 5000)
						return "the hub refused the call for " + clock.ElapsedMilliseconds + " ms";
					Thread.Sleep(20);
				}
				return null;
			}
			catch (Exception e)
			{
				return Describe(e);
			}
		}

		private static string Describe(Exception e)
		{
			while (e is TargetInvocationException && e.InnerException != null)
				e = e.InnerException;
			return e.GetType().Name + ": " + e.Message;
		}
	}
}
