// Stand-in for the sync C# Thrift library (Thrift.dll): the transports its callers use, written
// here over .NET sockets and streams.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Thrift.Protocol;

namespace Thrift.Transport
{
	public class TTransportException : TException
	{
		public enum ExceptionType
		{
			Unknown,
			NotOpen,
			AlreadyOpen,
			TimedOut,
			EndOfFile,
			Interrupted
		}

		public TTransportException(ExceptionType type) : this(type, type.ToString())
		{
		}

		public TTransportException(ExceptionType type, string message) : base(message)
		{
			Type = type;
		}

		public ExceptionType Type { get; private set; }
	}

	/// <summary>
	/// The public TTransport also has ReadAll, which loops until the requested count is read and
	/// throws an EndOfFile TTransportException when Read gives 0. This stub has only the single
	/// Read, so a caller gets whatever count one Read returns.
	/// </summary>
	public abstract class TTransport : IDisposable
	{
		public abstract bool IsOpen { get; }

		public abstract void Open();

		public abstract void Close();

		/// <summary>
		/// Blocks until at least one byte is read; 0 means the other side has closed.
		/// </summary>
		public abstract int Read(byte[] buf, int off, int len);

		public abstract void Write(byte[] buf, int off, int len);

		public virtual void Flush()
		{
		}

		public void Dispose()
		{
			Dispose(true);
		}

		protected abstract void Dispose(bool disposing);
	}

	public abstract class TServerTransport
	{
		public abstract void Listen();

		public abstract void Close();

		public TTransport Accept()
		{
			TTransport transport = AcceptImpl();
			if (transport == null)
			{
				throw new TTransportException(TTransportException.ExceptionType.NotOpen, "Accept returned no transport");
			}
			return transport;
		}

		protected abstract TTransport AcceptImpl();
	}

	public class TTransportFactory
	{
		public virtual TTransport GetTransport(TTransport trans)
		{
			return trans;
		}
	}

	/// <summary>
	/// A TCP client. Writes are kept until Flush sends them in one piece.
	/// </summary>
	public class TSocket : TTransport
	{
		private readonly string host;
		private readonly int port;
		private TcpClient client;
		private NetworkStream stream;
		private readonly MemoryStream writeBuffer = new MemoryStream();

		public TSocket(string host, int port)
		{
			this.host = host;
			this.port = port;
		}

		internal TSocket(TcpClient accepted)
		{
			client = accepted;
			client.NoDelay = true;
			stream = client.GetStream();
		}

		public override bool IsOpen
		{
			get
			{
				TcpClient current = client;
				return current != null && current.Connected;
			}
		}

		/// <summary>
		/// Unlike this stub, the public TSocket throws a NotOpen TTransportException before
		/// connecting when host is null or empty or port is zero or less. Here such values go
		/// straight to TcpClient.Connect, and only a SocketException from it is turned into
		/// NotOpen.
		/// </summary>
		public override void Open()
		{
			if (IsOpen)
			{
				throw new TTransportException(TTransportException.ExceptionType.AlreadyOpen, "Socket already connected");
			}
			var newClient = new TcpClient();
			try
			{
				newClient.NoDelay = true;
				newClient.Connect(host, port);
			}
			catch (SocketException ex)
			{
				newClient.Close();
				throw new TTransportException(TTransportException.ExceptionType.NotOpen, ex.Message);
			}
			writeBuffer.SetLength(0);
			stream = newClient.GetStream();
			client = newClient;
		}

		/// <summary>
		/// May be called from another thread to end a Read that is blocked.
		/// </summary>
		public override void Close()
		{
			TcpClient current = client;
			client = null;
			if (current != null)
			{
				try
				{
					current.Client.Shutdown(SocketShutdown.Both);
				}
				catch (Exception)
				{
					// Already disconnected.
				}
				current.Close();
			}
		}

		public override int Read(byte[] buf, int off, int len)
		{
			NetworkStream current = stream;
			if (!IsOpen || current == null)
			{
				throw new TTransportException(TTransportException.ExceptionType.NotOpen, "Socket not open");
			}
			try
			{
				return current.Read(buf, off, len);
			}
			catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
			{
				throw new TTransportException(TTransportException.ExceptionType.Interrupted, ex.Message);
			}
		}

		public override void Write(byte[] buf, int off, int len)
		{
			if (!IsOpen)
			{
				throw new TTransportException(TTransportException.ExceptionType.NotOpen, "Socket not open");
			}
			// In this stub the bytes wait in writeBuffer until Flush sends them all in one write.
			// The public TSocket writes them to the network stream at once.
			writeBuffer.Write(buf, off, len);
		}

		public override void Flush()
		{
			NetworkStream current = stream;
			if (!IsOpen || current == null)
			{
				throw new TTransportException(TTransportException.ExceptionType.NotOpen, "Socket not open");
			}
			try
			{
				current.Write(writeBuffer.GetBuffer(), 0, (int)writeBuffer.Length);
			}
			catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
			{
				throw new TTransportException(TTransportException.ExceptionType.Interrupted, ex.Message);
			}
			finally
			{
				writeBuffer.SetLength(0);
			}
		}

		protected override void Dispose(bool disposing)
		{
			Close();
		}
	}

	/// <summary>
	/// Listens on the port on every local address.
	/// </summary>
	public class TServerSocket : TServerTransport
	{
		private readonly TcpListener listener;

		public TServerSocket(int port)
		{
			listener = new TcpListener(IPAddress.Any, port);
			listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
		}

		public override void Listen()
		{
			try
			{
				listener.Start();
			}
			catch (SocketException ex)
			{
				throw new TTransportException(TTransportException.ExceptionType.NotOpen, ex.Message);
			}
		}

		public override void Close()
		{
			listener.Stop();
		}

		protected override TTransport AcceptImpl()
		{
			try
			{
				return new TSocket(listener.AcceptTcpClient());
			}
			catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
			{
				throw new TTransportException(TTransportException.ExceptionType.Interrupted, ex.Message);
			}
		}
	}

	/// <summary>
	/// A transport over memory, and the two extras that copy Thrift structs through it.
	/// </summary>
	public class TMemoryBuffer : TTransport
	{
		private readonly MemoryStream buffer;

		private TMemoryBuffer(MemoryStream buffer)
		{
			this.buffer = buffer;
		}

		/// <summary>
		/// Encodes the struct with protocol P; null gives null.
		/// </summary>
		public static byte[] Serialize<P>(TAbstractBase s) where P : TProtocol
		{
			if (s == null)
				return null;
			var trans = new TMemoryBuffer(new MemoryStream());
			s.Write((TProtocol)Activator.CreateInstance(typeof(P), trans));
			return trans.buffer.ToArray();
		}

		/// <summary>
		/// Decodes a new instance of type, a TBase, with protocol P; null gives null.
		/// </summary>
		public static object DeSerialize<P>(byte[] buf, Type type) where P : TProtocol
		{
			if (buf == null)
				return null;
			var trans = new TMemoryBuffer(new MemoryStream(buf));
			var result = (TBase)Activator.CreateInstance(type);
			result.Read((TProtocol)Activator.CreateInstance(typeof(P), trans));
			return result;
		}

		public override bool IsOpen
		{
			get { return true; }
		}

		public override void Open()
		{
		}

		public override void Close()
		{
		}

		public override int Read(byte[] buf, int off, int len)
		{
			return buffer.Read(buf, off, len);
		}

		public override void Write(byte[] buf, int off, int len)
		{
			buffer.Write(buf, off, len);
		}

		protected override void Dispose(bool disposing)
		{
		}
	}
}
