/*
 * Implements a Thrift client transport over a named pipe by forwarding each operation through
 * P/Invoke to a native NamedPipe library. The native handle is created in the constructor and kept
 * in nativeStream. Open and Close act on that handle, and Read and Write copy bytes through a
 * temporary unmanaged buffer. Dispose, whether called directly or from the finalizer, releases the
 * handle once and marks the object disposed, after which Open, Close, Read and Write throw
 * ObjectDisposedException. Exceptions other than TTransportException are rewrapped as
 * TTransportException of type Unknown.
 */
using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace Thrift.Transport
{
	public class TNamedPipeClientTransport: TTransport, System.IDisposable
	{
		[DllImport("NamedPipe", EntryPoint = "CreatePipeClient")]
		public static extern System.IntPtr CreatePipeClient([MarshalAs(UnmanagedType.LPStr)] string pipeName, long timeout);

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
		/// Native pipe handle. Zero means creation returned nothing or Dispose has released it, and
		/// members test for Zero before passing it to the library.
		/// </summary>
		private IntPtr nativeStream = System.IntPtr.Zero;

		/// <summary>
		/// The timeout goes to CreatePipeClient unchanged, so its unit is whatever the native
		/// library uses. A failure of the native call, such as DllNotFoundException when the
		/// library cannot be loaded, surfaces as an Unknown TTransportException.
		/// </summary>
		public TNamedPipeClientTransport(string pipe, long timeout = 3)
		{
			try
			{
				nativeStream = CreatePipeClient(pipe, timeout);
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

		public override bool IsOpen
		{
			get
			{
				try
				{
					// The order of the tests matters: the disposed flag and the Zero check run
					// before IsOpenPipe, so a released handle is never handed to native code and
					// the property answers false instead of throwing.
					return !disposedValue && nativeStream != System.IntPtr.Zero && IsOpenPipe(nativeStream);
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
			// With a Zero handle Open returns without error; only a false result from OpenPipe
			// raises NotOpen.
			if (nativeStream != System.IntPtr.Zero)
			{
				try
				{
					if (!OpenPipe(nativeStream))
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
					ClosePipe(nativeStream);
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
				// Marshal.SizeOf of a byte is 1, so dataSize equals len; for example, len 4
				// allocates 4 unmanaged bytes.
				var dataSize = Marshal.SizeOf(bytes[0])*len;
				var dataPtr = Marshal.AllocHGlobal(dataSize);
				int nRead = ReadPipe(nativeStream, dataPtr, (uint) len);
				// All len bytes of the unmanaged buffer are copied into buf at off whatever nRead
				// is, and the returned nRead is what tells the caller how many are valid.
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
				var dataSize = Marshal.SizeOf(bytes[0])*len;
				var dataPtr = Marshal.AllocHGlobal(dataSize);
				// The caller's bytes buf[off..off+len) are copied into unmanaged memory first
				// because WritePipe takes a raw pointer; WritePipe returns nothing, so how much
				// was written is not reported.
				Marshal.Copy(buf, off, dataPtr, len);
				WritePipe(nativeStream, dataPtr, (uint) len);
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

		/// <summary>
		/// Guards Open, Close, Read and Write, whereas IsOpen reads disposedValue itself so it can
		/// answer false after disposal.
		/// </summary>
		protected void CheckNotDisposed()
		{
			if (disposedValue)
				throw new ObjectDisposedException("TNamedPipeClientTransport");
		}

		#region "IDisposable Support"

		internal bool disposedValue = false; // 要检测冗余调用

		/// <summary>
		/// The finalizer still releases the native handle through Dispose(false), since the handle
		/// is the only resource this object holds.
		/// </summary>
		~TNamedPipeClientTransport()
		{
			Dispose(false);
		}

		// 添加此代码以正确实现可处置模式。
		protected override  void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				// The flag is set before the native release, so a repeated Dispose call does
				// nothing even if the first release threw.
				disposedValue = true;

				if (nativeStream != System.IntPtr.Zero)
				{
					try
					{
						TNamedPipeClientTransport.DisposePipe(nativeStream);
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
						// The handle is cleared even when DisposePipe throws, so IsOpen and later
						// calls see Zero.
						nativeStream = System.IntPtr.Zero;
					}
				};
			}
		}

		#endregion
	}
}
