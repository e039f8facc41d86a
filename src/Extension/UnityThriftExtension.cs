/*
 * Maps the configured enum values for transport, protocol and server kind onto concrete Thrift
 * objects through extension methods. From a configured type and an address string, a caller can
 * build a client transport and protocol, or a server transport, protocol factory and server. Each
 * method switches over its enum and throws ArgumentOutOfRangeException for any value it does not
 * handle.
 */
using System;
using Thrift.Configuration;
using Thrift.Protocol;
using Thrift.Server;
using Thrift.Transport;

namespace Thrift.Extension
{
	public static class UnityThriftExtension
	{
		public static TTransport GetClientTransport(this TransportType type, string address)
		{
			switch (type)
			{
				case TransportType.NamedPipe:
				{
					return new TNamedPipeClientTransport(address);
				}

				case TransportType.Socket:
				{
					// Socket addresses are read as host:port, so "localhost:9090" splits into
					// "localhost" and "9090" and connects to port 9090. With no colon,
					// components[1] throws IndexOutOfRangeException, and a non-numeric port throws
					// FormatException.
					var components = address.Split(':');
					return new TSocket(components[0], int.Parse(components[1]));
				}

				default:
					throw new ArgumentOutOfRangeException("transportType", type, null);
			}
		}

		public static TServerTransport GetServerTransport(this TransportType type, string address)
		{
			switch (type)
			{
				case TransportType.NamedPipe:
				{
					return new TNamedPipeServerTransport(address);
				}

				case TransportType.Socket:
				{
					// Only the port part of host:port is used, since the server socket is built
					// from the port alone and the host text is ignored.
					var components = address.Split(':');
					return new TServerSocket(int.Parse(components[1]));
				}

				default:
					throw new ArgumentOutOfRangeException("transportType", type, null);
			}
		}

		public static TProtocol GetProtocol(this ProtocolType type, TTransport transport)
		{
			switch (type)
			{
				case ProtocolType.Binary:
					return new TBinaryProtocol(transport);

				case ProtocolType.JSON:
					return new TJSONProtocol(transport);

				default:
					throw new ArgumentOutOfRangeException("protocolType", type, null);
			}
		}

		public static TProtocolFactory GetProtocolFactory(this ProtocolType type)
		{
			switch (type)
			{
				case ProtocolType.Binary:
					return new TBinaryProtocol.Factory();

				case ProtocolType.JSON:
					return new TJSONProtocol.Factory();

				default:
					throw new ArgumentOutOfRangeException("protocolType", type, null);
			}
		}

		public static TServer GetServer(this ServerType type, TProcessor processor, TServerTransport transport, TProtocolFactory protocolFactory)
		{
			switch (type)
			{
				case ServerType.Simple:
				{
					// Every server kind gets its own new plain TTransportFactory, along with the
					// processor, server transport and protocol factory passed in.
					return new TSimpleServer(processor, transport, new TTransportFactory(), protocolFactory);
				}

				case ServerType.Threaded:
				{
					return new TThreadedServer(processor, transport, new TTransportFactory(), protocolFactory);
				}

				case ServerType.ThreadPool:
				{
					return new TThreadPoolServer(processor, transport, new TTransportFactory(), protocolFactory);
				}

				default:
					throw new ArgumentOutOfRangeException("serverType", type, null);
			}
		}
	}
}
