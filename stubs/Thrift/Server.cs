// Stand-in for the sync C# Thrift library (Thrift.dll): the servers its callers use, with the
// extra routineContext event that lets an event handler end an idle session.
using System;
using System.Threading;
using Thrift.Protocol;
using Thrift.Transport;

namespace Thrift.Server
{
	/// <summary>
	/// Server events: preServe once, createContext per client, processContext before each call,
	/// routineContext at least every 100 ms while a session waits for its next call (a
	/// TTransportException from it ends that session), deleteContext when the client leaves.
	/// </summary>
	public interface TServerEventHandler
	{
		void preServe();

		object createContext(TProtocol input, TProtocol output);

		void deleteContext(object serverContext, TProtocol input, TProtocol output);

		void processContext(object serverContext, TTransport transport);

		void routineContext(object serverContext);
	}

	public abstract class TServer
	{
		private const int RoutinePeriodInMilliSeconds = 50;

		private readonly TProcessor processor;
		private readonly TServerTransport serverTransport;
		private readonly TTransportFactory transportFactory;
		private readonly TProtocolFactory protocolFactory;
		private TServerEventHandler eventHandler;
		private volatile bool stopped;

		protected TServer(TProcessor processor, TServerTransport serverTransport, TTransportFactory transportFactory, TProtocolFactory protocolFactory)
		{
			this.processor = processor;
			this.serverTransport = serverTransport;
			this.transportFactory = transportFactory;
			this.protocolFactory = protocolFactory;
		}

		public void setEventHandler(TServerEventHandler handler)
		{
			eventHandler = handler;
		}

		/// <summary>
		/// Listens and serves each accepted client until Stop or an Accept failure.
		/// </summary>
		public void Serve()
		{
			serverTransport.Listen();
			if (eventHandler != null)
				eventHandler.preServe();

			while (!stopped)
			{
				TTransport client;
				try
				{
					client = serverTransport.Accept();
				}
				catch (TTransportException)
				{
					return;
				}
				ServeClientAsConfigured(client);
			}
		}

		public void Stop()
		{
			stopped = true;
			serverTransport.Close();
		}

		/// <summary>
		/// Runs ServeClient for the accepted client, here or on a thread of its own.
		/// </summary>
		protected abstract void ServeClientAsConfigured(TTransport client);

		protected void ServeClient(TTransport client)
		{
			TTransport transport = transportFactory.GetTransport(client);
			var session = new SessionTransport(transport);
			TProtocol iprot = protocolFactory.GetProtocol(session);
			TProtocol oprot = protocolFactory.GetProtocol(session);
			TServerEventHandler handler = eventHandler;
			object context = handler != null ? handler.createContext(iprot, oprot) : null;
			try
			{
				while (!stopped && session.WaitForCall(handler, context))
				{
					if (handler != null)
						handler.processContext(context, transport);
					if (!processor.Process(iprot, oprot))
						break;
				}
			}
			catch (TTransportException)
			{
				// The client left, or the session was ended.
			}
			catch (Exception ex) when (!(ex is ThreadAbortException))
			{
				Console.Error.WriteLine("Thrift session ended: " + ex);
			}
			finally
			{
				if (handler != null)
					handler.deleteContext(context, iprot, oprot);
				transport.Close();
			}
		}

		/// <summary>
		/// The session's view of its client: it waits for the first byte of each call, calling
		/// routineContext meanwhile, and hands that byte on to the next Read.
		/// </summary>
		private class SessionTransport : TTransport
		{
			private readonly TTransport transport;
			private readonly byte[] peeked = new byte[1];
			private bool hasPeeked;

			public SessionTransport(TTransport transport)
			{
				this.transport = transport;
			}

			/// <summary>
			/// False when the client has closed; throws the routine's TTransportException when
			/// that ended the session.
			/// </summary>
			public bool WaitForCall(TServerEventHandler handler, object context)
			{
				if (hasPeeked)
					return true;
				if (handler == null)
					return Peek();

				var gate = new object();
				bool waiting = true;
				TTransportException ended = null;
				TimerCallback routine = state =>
				{
					lock (gate)
					{
						if (!waiting)
							return;
						try
						{
							handler.routineContext(context);
						}
						catch (TTransportException ex)
						{
							ended = ex;
							waiting = false;
							transport.Close();
						}
						catch (Exception ex)
						{
							Console.Error.WriteLine("Thrift routineContext failed: " + ex);
						}
					}
				};
				using (new Timer(routine, null, RoutinePeriodInMilliSeconds, RoutinePeriodInMilliSeconds))
				{
					bool received = false;
					try
					{
						received = Peek();
					}
					catch (TTransportException)
					{
						if (ended == null)
							throw;
					}
					lock (gate)
					{
						waiting = false;
						if (ended != null)
							throw ended;
					}
					return received;
				}
			}

			private bool Peek()
			{
				if (transport.Read(peeked, 0, 1) <= 0)
					return false;
				hasPeeked = true;
				return true;
			}

			public override bool IsOpen
			{
				get { return transport.IsOpen; }
			}

			public override void Open()
			{
				transport.Open();
			}

			public override void Close()
			{
				transport.Close();
			}

			public override int Read(byte[] buf, int off, int len)
			{
				if (hasPeeked && len > 0)
				{
					buf[off] = peeked[0];
					hasPeeked = false;
					return 1;
				}
				return transport.Read(buf, off, len);
			}

			public override void Write(byte[] buf, int off, int len)
			{
				transport.Write(buf, off, len);
			}

			public override void Flush()
			{
				transport.Flush();
			}

			protected override void Dispose(bool disposing)
			{
				transport.Dispose();
			}
		}
	}

	/// <summary>
	/// Serves one client at a time on the serving thread.
	/// </summary>
	public class TSimpleServer : TServer
	{
		public TSimpleServer(TProcessor processor, TServerTransport serverTransport, TTransportFactory transportFactory, TProtocolFactory protocolFactory)
			: base(processor, serverTransport, transportFactory, protocolFactory)
		{
		}

		protected override void ServeClientAsConfigured(TTransport client)
		{
			ServeClient(client);
		}
	}

	/// <summary>
	/// Serves each client on a background thread of its own.
	/// </summary>
	public class TThreadedServer : TServer
	{
		public TThreadedServer(TProcessor processor, TServerTransport serverTransport, TTransportFactory transportFactory, TProtocolFactory protocolFactory)
			: base(processor, serverTransport, transportFactory, protocolFactory)
		{
		}

		protected override void ServeClientAsConfigured(TTransport client)
		{
			new Thread(() => ServeClient(client)) { IsBackground = true }.Start();
		}
	}

	/// <summary>
	/// Serves each client on a thread of the pool, which keeps enough threads ready for several
	/// long sessions.
	/// </summary>
	public class TThreadPoolServer : TServer
	{
		private const int MinPoolThreads = 10;

		public TThreadPoolServer(TProcessor processor, TServerTransport serverTransport, TTransportFactory transportFactory, TProtocolFactory protocolFactory)
			: base(processor, serverTransport, transportFactory, protocolFactory)
		{
			int workers, ports;
			ThreadPool.GetMinThreads(out workers, out ports);
			ThreadPool.SetMinThreads(Math.Max(workers, MinPoolThreads), ports);
		}

		protected override void ServeClientAsConfigured(TTransport client)
		{
			ThreadPool.QueueUserWorkItem(state => ServeClient(client));
		}
	}
}
