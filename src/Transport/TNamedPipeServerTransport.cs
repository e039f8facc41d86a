/*
 * Implements a Thrift server transport over a named pipe using the same native NamedPipe library
 * as the client transport. The constructor creates a native server handle for the address and
 * buffer size, and Listen starts it. Each AcceptImpl call takes a connection handle from the
 * native accept and wraps it in a private ServerTransport. ServerTransport reads and writes that
 * connection through temporary unmanaged buffers, as the client transport does, and releases its
 * handle once in Dispose or the finalizer. Close stops and deletes the server handle and clears
 * it, after which Listen does nothing and AcceptImpl returns null.
 */
using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace Thrift.Transport
{
	public class TNamedPipeServerTransport: TServerTransport
	{
		[DllImport("NamedPipe", EntryPoint = "CreatePipeServer")]
		public static extern System.IntPtr CreatePipeServer([MarshalAs(UnmanagedType.LPStr)] string pipeName, uint bufSize);

		[DllImport("NamedPipe", EntryPoint = "DeletePipeServer")]
		public static extern void DeletePipeServer(System.IntPtr server);

		[DllImport("NamedPipe", EntryPoint = "ClosePipeServer")]
		public static extern void ClosePipeServer(System.IntPtr server);

		[DllImport("NamedPipe", EntryPoint = "ListenPipeServer")]
		public static extern void ListenPipeServer(System.IntPtr server);

		[DllImport("NamedPipe", EntryPoint = "AcceptPipeServer")]
		public static extern System.IntPtr AcceptPipeServer(System.IntPtr server);

		[DllImport("NamedPipe", EntryPoint = "IsOpenPipe")]
		public static extern bool IsOpenPipe(System.IntPtr pipe);

		[DllImport("NamedPipe", EntryPoint = "OpenPipe")]
		public static extern bool OpenPipe(System.IntPtr pipe);

		[DllImport("NamedPipe", EntryPoint = "ClosePipe")]
		public static extern void ClosePipe(System.IntPtr pipe);

		[DllImport("NamedPipe", EntryPoint = "ReadPipe")]
		public static extern int ReadPipe(System.IntPtr pipe, System.IntPtr bytes, uint len);

		[DllImport("NamedPipe", EntryPoint = "WritePipe")]
		public static extern void WritePipe(System.IntPtr pipe, System.IntPtr bytes, uint len);

		[DllImport("NamedPipe", EntryPoint = "DisposePipe")]
		public static extern void DisposePipe(System.IntPtr pipe);

		/// <summary>
		/// Native server handle. It is Zero after a failed construction or after Close, which makes
		/// Listen a no-op and makes AcceptImpl return null.
		/// </summary>
		private IntPtr nativeStream = System.IntPtr.Zero;
		private string pipeAddress;

		/// <summary>
		/// bufSize defaults to 1024 and is passed unchanged to CreatePipeServer. On any failure the
		/// handle is reset to Zero before the exception leaves, and non-Thrift exceptions become
		/// Unknown TTransportException.
		/// </summary>
		public TNamedPipeServerTransport(string pipeAddress, uint bufSize = 1024)
		{
			this.pipeAddress = pipeAddress;
			try
			{
				nativeStream = CreatePipeServer(pipeAddress, bufSize);
			}
			catch (TTransportException ex)
			{
				nativeStream = System.IntPtr.Zero;
				throw ex;
			}
			catch (Exception ex1)
			{
				nativeStream = System.IntPtr.Zero;
				throw new TTransportException(TTransportException.ExceptionType.Unknown, ex1.Message);
			}
		}

		public override void Listen()
		{
			// Listen on a closed or never-created server returns without error.
			if (nativeStream != System.IntPtr.Zero)
			{
				try
				{
					ListenPipeServer(nativeStream);
				}
				catch (TTransportException ex)
				{
					throw ex;
				}
				catch (Exception ex)
				{
					throw new TTransportException(TTransportException.ExceptionType.Unknown, ex.Message);
				}
			}
		}

		public override void Close()
		{
			if (nativeStream != System.IntPtr.Zero)
			{
				try
				{
					// ClosePipeServer runs before DeletePipeServer on the same handle, and the
					// finally clears the handle even if either call throws, so a second Close does
					// nothing.
					ClosePipeServer(nativeStream);
					DeletePipeServer(nativeStream);
				}
				catch (TTransportException ex)
				{
					throw ex;
				}
				catch (Exception ex)
				{
					throw new TTransportException(TTransportException.ExceptionType.Unknown, ex.Message);
				}
				finally
				{
					nativeStream = System.IntPtr.Zero;
				}
			}
		}

		/// <summary>
		/// A Zero result from AcceptPipeServer is reported as TimedOut. Any failure closes the
		/// whole server before rethrowing, so after one failed accept the server handle is gone and
		/// later calls return null. Here non-Thrift exceptions are rewrapped as NotOpen rather than
		/// Unknown.
		/// </summary>
		protected override TTransport AcceptImpl()
		{
			try
			{
				if (nativeStream != System.IntPtr.Zero)
				{
					var pipe = AcceptPipeServer(nativeStream);
					if (pipe == System.IntPtr.Zero)
					{
						throw new TTransportException(TTransportException.ExceptionType.TimedOut, "Cannot Accept Pipe Server!");
					}
					// The accepted connection handle passes to the new ServerTransport, which
					// disposes it; the server handle stays with this object.
					return new ServerTransport(pipe);
				}
				return null;
			}
			catch (TTransportException ex)
			{
				Close();
				throw ex;
			}
			catch (Exception ex)
			{
				Close();
				throw new TTransportException(TTransportException.ExceptionType.NotOpen, ex.Message);
			}
		}

		/// <summary>
		/// Per-connection transport built by AcceptImpl. It calls the outer class's P/Invoke
		/// declarations and behaves like TNamedPipeClientTransport, except that it takes an
		/// existing handle instead of creating one.
		/// </summary>
		private class ServerTransport: TTransport, System.IDisposable
		{
			IntPtr nativeStream;
			/// <summary>
			/// Only Dispose sets this, through the private setter, and it never returns to false.
			/// </summary>
			protected bool disposedValue { get; private set; } = false;

			public ServerTransport(IntPtr stream)
			{
				nativeStream = stream;
			}

			public override bool IsOpen
			{
				get
				{
					try
					{
						// The disposed flag and the Zero check come first, so a released handle
						// never reaches IsOpenPipe and the property answers false.
						return !disposedValue && nativeStream != System.IntPtr.Zero && TNamedPipeServerTransport.IsOpenPipe(nativeStream);
					}
					catch (TTransportException ex)
					{
						throw ex;
					}
					catch (Exception ex)
					{
						throw new TTransportException(TTransportException.ExceptionType.Unknown, ex.Message);
					}
				}
			}

			public override void Open()
			{
				CheckNotDisposed();
				if (nativeStream != System.IntPtr.Zero)
				{
					try
					{
						// A false result from OpenPipe raises NotOpen, while a Zero handle is
						// skipped silently.
						if (!TNamedPipeServerTransport.OpenPipe(nativeStream))
						{
							throw new TTransportException(TTransportException.ExceptionType.NotOpen);
						}
					}
					catch (TTransportException ex)
					{
						throw ex;
					}
					catch (Exception ex)
					{
						throw new TTransportException(TTransportException.ExceptionType.Unknown, ex.Message);
					}
				}
			}

			public override void Close()
			{
				CheckNotDisposed();
				if (nativeStream != System.IntPtr.Zero)
				{
					try
					{
						// Close closes the connection but leaves the handle set; only Dispose
						// releases it and sets it to Zero.
						TNamedPipeServerTransport.ClosePipe(nativeStream);
					}
					catch (TTransportException ex)
					{
						throw ex;
					}
					catch (Exception ex)
					{
						throw new TTransportException(TTransportException.ExceptionType.Unknown, ex.Message);
					}
				}
			}

			public override int Read(byte[] buf, int off, int len)
			{
				CheckNotDisposed();
				if (!IsOpen)
				{
					throw new TTransportException(TTransportException.ExceptionType.NotOpen);
				}

				try
				{
					byte[] bytes = new byte[] { 0 };
					// A byte marshals as 1 byte, so dataSize equals len.
					var dataSize = Marshal.SizeOf(bytes[0]) * len;
					var dataPtr = Marshal.AllocHGlobal(dataSize);
					int nRead = TNamedPipeServerTransport.ReadPipe(nativeStream, dataPtr, (uint)len);
					// All len bytes are copied into buf at off whatever nRead is; nRead tells the
					// caller how many are valid.
					Marshal.Copy(dataPtr, buf, off, len);
					Marshal.FreeHGlobal(dataPtr);

					return nRead;
				}
				catch (TTransportException ex)
				{
					throw ex;
				}
				catch (Exception ex)
				{
					throw new TTransportException(TTransportException.ExceptionType.Unknown, ex.Message);
				}
			}

			public override void Write(byte[] buf, int off, int len)
			{
				CheckNotDisposed();
				if (!IsOpen)
				{
					throw new TTransportException(TTransportException.ExceptionType.NotOpen);
				}

				try
				{
					byte[] bytes = new byte[] { 0 };
					var dataSize = Marshal.SizeOf(bytes[0]) * len;
					var dataPtr = Marshal.AllocHGlobal(dataSize);
					// The caller's bytes are copied into unmanaged memory before the native write,
					// which takes a raw pointer and reports no count.
					Marshal.Copy(buf, off, dataPtr, len);
					TNamedPipeServerTransport.WritePipe(nativeStream, dataPtr, (uint)len);
					Marshal.FreeHGlobal(dataPtr);
				}
				catch (TTransportException ex)
				{
					throw ex;
				}
				catch (Exception ex)
				{
					throw new TTransportException(TTransportException.ExceptionType.Unknown, ex.Message);
				}
			}

			protected void CheckNotDisposed()
			{
				if (disposedValue)
					throw new ObjectDisposedException("TNamedPipeServerTransport");
			}

			protected override void Dispose(bool disposing)
			{
				if (!disposedValue)
				{
					// The flag is set before the native release, so repeated Dispose calls skip
					// it.
					disposedValue = true;

					if (nativeStream != System.IntPtr.Zero)
					{
						try
						{
							TNamedPipeServerTransport.DisposePipe(nativeStream);
						}
						catch (TTransportException ex)
						{
							throw ex;
						}
						catch (Exception ex)
						{
							throw new TTransportException(TTransportException.ExceptionType.Unknown, ex.Message);
						}
						finally
						{
							// The handle is cleared even when DisposePipe throws.
							nativeStream = System.IntPtr.Zero;
						}
					};
				}
			}

			~ServerTransport()
			{
				// The finalizer path still releases the native connection handle.
				Dispose(false);
			}
		}
	}
}
