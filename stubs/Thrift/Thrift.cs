// Stand-in for the sync C# Thrift library (Thrift.dll): exceptions and the processor interface.
extern alias netstd;

using System;
using System.Threading;
using Thrift.Protocol;

namespace Thrift
{
	public class TException : Exception
	{
		public TException()
		{
		}

		public TException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// An error that a server answers in place of a result. Its encoding is netstd's.
	/// </summary>
	public class TApplicationException : TException
	{
		public enum ExceptionType
		{
			Unknown,
			UnknownMethod,
			InvalidMessageType,
			WrongMethodName,
			BadSequenceID,
			MissingResult,
			InternalError,
			ProtocolError
		}

		public TApplicationException(ExceptionType type, string message) : base(message)
		{
			Type = type;
		}

		public ExceptionType Type { get; private set; }

		public static TApplicationException Read(TProtocol iprot)
		{
			var read = TProtocol.Wait(netstd::Thrift.TApplicationException.ReadAsync(iprot.inner, CancellationToken.None));
			return new TApplicationException((ExceptionType)(int)read.Type, read.Message);
		}

		public void Write(TProtocol oprot)
		{
			var written = new netstd::Thrift.TApplicationException((netstd::Thrift.TApplicationException.ExceptionType)(int)Type, Message);
			TProtocol.Wait(written.WriteAsync(oprot.inner, CancellationToken.None));
		}
	}

	public interface TProcessor
	{
		/// <summary>
		/// Reads one call from iprot and writes its answer to oprot; false ends the session.
		/// </summary>
		bool Process(TProtocol iprot, TProtocol oprot);
	}
}
