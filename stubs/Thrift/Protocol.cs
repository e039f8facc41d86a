// Stand-in for the sync C# Thrift library (Thrift.dll): the protocol API its callers use. The
// binary and JSON encodings are not written here: they are handed on to ApacheThrift (netstd).
extern alias netstd;

using System;
using System.Threading;
using System.Threading.Tasks;
using Thrift.Transport;
using N = netstd::Thrift.Protocol;
using NEntities = netstd::Thrift.Protocol.Entities;

namespace Thrift.Protocol
{
	public interface TAbstractBase
	{
		void Write(TProtocol oprot);
	}

	public interface TBase : TAbstractBase
	{
		void Read(TProtocol iprot);
	}

	/// <summary>
	/// Wire type codes; the numbers are those of the Thrift encodings.
	/// </summary>
	public enum TType : byte
	{
		Stop = 0,
		Void = 1,
		Bool = 2,
		Byte = 3,
		Double = 4,
		I16 = 6,
		I32 = 8,
		I64 = 10,
		String = 11,
		Struct = 12,
		Map = 13,
		Set = 14,
		List = 15
	}

	public enum TMessageType
	{
		Call = 1,
		Reply = 2,
		Exception = 3,
		Oneway = 4
	}

	public struct TField
	{
		public TField(string name, TType type, short id)
		{
			Name = name;
			Type = type;
			ID = id;
		}

		public string Name { get; set; }

		public TType Type { get; set; }

		public short ID { get; set; }
	}

	public struct TStruct
	{
		public TStruct(string name)
		{
			Name = name;
		}

		public string Name { get; set; }
	}

	public struct TMessage
	{
		public TMessage(string name, TMessageType type, int seqid)
		{
			Name = name;
			Type = type;
			SeqID = seqid;
		}

		public string Name { get; set; }

		public TMessageType Type { get; set; }

		public int SeqID { get; set; }
	}

	public struct TList
	{
		public TList(TType elementType, int count)
		{
			ElementType = elementType;
			Count = count;
		}

		public TType ElementType { get; set; }

		public int Count { get; set; }
	}

	public class TProtocolException : TException
	{
		public const int UNKNOWN = 0;
		public const int INVALID_DATA = 1;
		public const int NEGATIVE_SIZE = 2;
		public const int SIZE_LIMIT = 3;
		public const int BAD_VERSION = 4;
		public const int NOT_IMPLEMENTED = 5;
		public const int DEPTH_LIMIT = 6;

		public TProtocolException(int type, string message) : base(message)
		{
			Type = type;
		}

		public int Type { get; private set; }
	}

	public interface TProtocolFactory
	{
		TProtocol GetProtocol(TTransport trans);
	}

	/// <summary>
	/// The sync protocol: every call is handed on to a netstd protocol over an adapter of our
	/// transport, and netstd's exceptions are turned into ours.
	/// </summary>
	public abstract class TProtocol
	{
		internal readonly N.TProtocol inner;

		protected TProtocol(TTransport trans, Func<netstd::Thrift.Transport.TTransport, N.TProtocol> encoding)
		{
			Transport = trans;
			inner = encoding(new SyncTransportAdapter(trans));
		}

		public TTransport Transport { get; private set; }

		public void IncrementRecursionDepth()
		{
			Run(() => inner.IncrementRecursionDepth());
		}

		public void DecrementRecursionDepth()
		{
			inner.DecrementRecursionDepth();
		}

		public void WriteMessageBegin(TMessage message)
		{
			Wait(inner.WriteMessageBeginAsync(new NEntities.TMessage(message.Name, (NEntities.TMessageType)message.Type, message.SeqID), CancellationToken.None));
		}

		public void WriteMessageEnd()
		{
			Wait(inner.WriteMessageEndAsync(CancellationToken.None));
		}

		public void WriteStructBegin(TStruct struc)
		{
			Wait(inner.WriteStructBeginAsync(new NEntities.TStruct(struc.Name), CancellationToken.None));
		}

		public void WriteStructEnd()
		{
			Wait(inner.WriteStructEndAsync(CancellationToken.None));
		}

		public void WriteFieldBegin(TField field)
		{
			Wait(inner.WriteFieldBeginAsync(new NEntities.TField(field.Name, (NEntities.TType)field.Type, field.ID), CancellationToken.None));
		}

		public void WriteFieldEnd()
		{
			Wait(inner.WriteFieldEndAsync(CancellationToken.None));
		}

		public void WriteFieldStop()
		{
			Wait(inner.WriteFieldStopAsync(CancellationToken.None));
		}

		public void WriteListBegin(TList list)
		{
			Wait(inner.WriteListBeginAsync(new NEntities.TList((NEntities.TType)list.ElementType, list.Count), CancellationToken.None));
		}

		public void WriteListEnd()
		{
			Wait(inner.WriteListEndAsync(CancellationToken.None));
		}

		/// <summary>
		/// Of the value calls, this stub offers only bool, i32 and string, and of the containers
		/// only list. The public TProtocol also reads and writes byte, i16, i64, double and binary
		/// values, and it has map and set headers.
		/// </summary>
		public void WriteBool(bool b)
		{
			Wait(inner.WriteBoolAsync(b, CancellationToken.None));
		}

		public void WriteI32(int i32)
		{
			Wait(inner.WriteI32Async(i32, CancellationToken.None));
		}

		public void WriteString(string s)
		{
			Wait(inner.WriteStringAsync(s, CancellationToken.None));
		}

		public TMessage ReadMessageBegin()
		{
			var message = Wait(inner.ReadMessageBeginAsync(CancellationToken.None));
			return new TMessage(message.Name, (TMessageType)message.Type, message.SeqID);
		}

		public void ReadMessageEnd()
		{
			Wait(inner.ReadMessageEndAsync(CancellationToken.None));
		}

		public TStruct ReadStructBegin()
		{
			return new TStruct(Wait(inner.ReadStructBeginAsync(CancellationToken.None)).Name);
		}

		public void ReadStructEnd()
		{
			Wait(inner.ReadStructEndAsync(CancellationToken.None));
		}

		public TField ReadFieldBegin()
		{
			var field = Wait(inner.ReadFieldBeginAsync(CancellationToken.None));
			return new TField(field.Name, (TType)field.Type, field.ID);
		}

		public void ReadFieldEnd()
		{
			Wait(inner.ReadFieldEndAsync(CancellationToken.None));
		}

		public TList ReadListBegin()
		{
			var list = Wait(inner.ReadListBeginAsync(CancellationToken.None));
			return new TList((TType)list.ElementType, list.Count);
		}

		public void ReadListEnd()
		{
			Wait(inner.ReadListEndAsync(CancellationToken.None));
		}

		public bool ReadBool()
		{
			return Wait(inner.ReadBoolAsync(CancellationToken.None));
		}

		public int ReadI32()
		{
			return Wait(inner.ReadI32Async(CancellationToken.None));
		}

		public string ReadString()
		{
			return Wait(inner.ReadStringAsync(CancellationToken.None));
		}

		internal static void Wait(Task task)
		{
			Run(() => task.GetAwaiter().GetResult());
		}

		internal static T Wait<T>(ValueTask<T> task)
		{
			T result = default(T);
			Run(() => result = task.GetAwaiter().GetResult());
			return result;
		}

		/// <summary>
		/// Our own exceptions, thrown by our transports under netstd's calls, pass as they are.
		/// </summary>
		internal static void Run(Action call)
		{
			try
			{
				call();
			}
			catch (netstd::Thrift.Transport.TTransportException ex)
			{
				throw new TTransportException((TTransportException.ExceptionType)(int)ex.Type, ex.Message);
			}
			catch (N.TProtocolException ex)
			{
				throw new TProtocolException(ex.GetExceptionType(), ex.Message);
			}
		}
	}

	public class TBinaryProtocol : TProtocol
	{
		public TBinaryProtocol(TTransport trans) : base(trans, t => new N.TBinaryProtocol(t))
		{
		}

		public class Factory : TProtocolFactory
		{
			public TProtocol GetProtocol(TTransport trans)
			{
				return new TBinaryProtocol(trans);
			}
		}
	}

	public class TJSONProtocol : TProtocol
	{
		public TJSONProtocol(TTransport trans) : base(trans, t => new N.TJsonProtocol(t))
		{
		}

		public class Factory : TProtocolFactory
		{
			public TProtocol GetProtocol(TTransport trans)
			{
				return new TJSONProtocol(trans);
			}
		}
	}

	public static class TProtocolUtil
	{
		public static void Skip(TProtocol prot, TType type)
		{
			TProtocol.Wait(N.Utilities.TProtocolUtil.SkipAsync(prot.inner, (NEntities.TType)type, CancellationToken.None));
		}
	}

	/// <summary>
	/// netstd's view of our sync transport: each call runs synchronously on the caller's thread.
	/// </summary>
	internal class SyncTransportAdapter : netstd::Thrift.Transport.TEndpointTransport
	{
		private readonly TTransport transport;

		public SyncTransportAdapter(TTransport transport) : base(new netstd::Thrift.TConfiguration())
		{
			this.transport = transport;
		}

		public override bool IsOpen
		{
			get { return transport.IsOpen; }
		}

		public override Task OpenAsync(CancellationToken cancellationToken)
		{
			transport.Open();
			return Task.CompletedTask;
		}

		public override void Close()
		{
			transport.Close();
		}

		public override ValueTask<int> ReadAsync(byte[] buffer, int offset, int length, CancellationToken cancellationToken)
		{
			return new ValueTask<int>(transport.Read(buffer, offset, length));
		}

		public override Task WriteAsync(byte[] buffer, int offset, int length, CancellationToken cancellationToken)
		{
			transport.Write(buffer, offset, length);
			return Task.CompletedTask;
		}

		public override Task FlushAsync(CancellationToken cancellationToken)
		{
			transport.Flush();
			return Task.CompletedTask;
		}

		protected override void Dispose(bool disposing)
		{
		}
	}
}
