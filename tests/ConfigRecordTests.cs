/*
 * Checks how the two configuration records behave as Thrift structs. Each record must survive a
 * round trip in the binary and JSON protocols. Writing fails when a required field is unset, and
 * reading fails when the data belongs to the other record type. An unknown field id in the data is
 * passed over. RoundTrip serializes with the chosen protocol and reads the bytes back as the
 * record's own type; any value other than Binary falls to JSON.
 */
using System;
using System.Linq;
using Thrift.Configuration;
using Thrift.Protocol;
using Thrift.Transport;
using Xunit;

namespace UnityThrift.Tests
{
	public class ConfigRecordTests
	{
		/// <summary>
		/// Every field holds a value that differs from the defaults, so a field lost in a round
		/// trip would show in the expected text.
		/// </summary>
		private readonly ConnectionConfig config = new ConnectionConfig("127.0.0.1:5000", TransportType.Socket, ProtocolType.JSON, ServerType.ThreadPool, ServerPriority.Lowest, 1234, 56);
		private readonly CentralHubConfig hubConfig = new CentralHubConfig(true, "Hub.CentralHub, Hub", "UnityThriftHub", ServerPriority.High, ServerType.Simple, TransportType.NamedPipe, ProtocolType.Binary, 3000, 5000);

		private static object RoundTrip(TBase record, ProtocolType protocol)
		{
			if (protocol == ProtocolType.Binary)
				return TMemoryBuffer.DeSerialize<TBinaryProtocol>(TMemoryBuffer.Serialize<TBinaryProtocol>(record), record.GetType());
			return TMemoryBuffer.DeSerialize<TJSONProtocol>(TMemoryBuffer.Serialize<TJSONProtocol>(record), record.GetType());
		}

		[Theory]
		[InlineData(ProtocolType.Binary)]
		[InlineData(ProtocolType.JSON)]
		public void RecordsRoundTrip(ProtocolType protocol)
		{
			// ToString lists every field in order, so one string comparison covers all values
			// after deserializing.
			Assert.Equal("ConnectionConfig(Address: 127.0.0.1:5000, TransportType: Socket, ProtocolType: JSON, ServerType: ThreadPool, ServerPriority: Lowest, ServerTimeout: 1234, ClientTimeout: 56)",
				RoundTrip(config, protocol).ToString());
			Assert.Equal("CentralHubConfig(IsCentralHub: True, CentralHubHandlerType: Hub.CentralHub, Hub, Address: UnityThriftHub, ServerPriority: High, ServerType: Simple, TransportType: NamedPipe, ProtocolType: Binary, ServerTimeout: 3000, ClientTimeout: 5000)",
				RoundTrip(hubConfig, protocol).ToString());
		}

		[Fact]
		public void MissingRequiredFieldsAreErrors()
		{
			// A record with nothing set fails at write time with INVALID_DATA, and the message
			// names the missing field.
			var unwritable = Assert.Throws<TProtocolException>(() => TMemoryBuffer.Serialize<TBinaryProtocol>(new ConnectionConfig()));
			Assert.Equal(TProtocolException.INVALID_DATA, unwritable.Type);
			Assert.Equal("required field Address not set", unwritable.Message);
			// With Address set, the error moves on to CentralHubHandlerType.
			unwritable = Assert.Throws<TProtocolException>(() => TMemoryBuffer.Serialize<TBinaryProtocol>(new CentralHubConfig { Address = "a" }));
			Assert.Equal("required field CentralHubHandlerType not set", unwritable.Message);

			// Each record's fields 1 to 3 have other types in the other record, so they are skipped.
			var unreadable = Assert.Throws<TProtocolException>(() => TMemoryBuffer.DeSerialize<TBinaryProtocol>(TMemoryBuffer.Serialize<TBinaryProtocol>(hubConfig), typeof(ConnectionConfig)));
			Assert.Equal(TProtocolException.INVALID_DATA, unreadable.Type);
			Assert.Equal("required field Address not set", unreadable.Message);
			// In the other direction, the first required field of CentralHubConfig is the one
			// reported.
			unreadable = Assert.Throws<TProtocolException>(() => TMemoryBuffer.DeSerialize<TBinaryProtocol>(TMemoryBuffer.Serialize<TBinaryProtocol>(config), typeof(CentralHubConfig)));
			Assert.Equal("required field IsCentralHub not set", unreadable.Message);
		}

		[Fact]
		public void UnknownFieldsAreSkipped()
		{
			byte[] written = TMemoryBuffer.Serialize<TBinaryProtocol>(config);
			// Field 99, a string "x", put before the binary encoding's final stop byte.
			byte[] extraField = { (byte)TType.String, 0, 99, 0, 0, 0, 1, (byte)'x', (byte)TType.Stop };
			// The binary encoding ends with a single stop byte. Dropping it and appending
			// extraField (type byte, two-byte field id 99, four-byte length 1, the character, a
			// new stop byte) inserts the field at the end of the struct.
			byte[] extended = written.Take(written.Length - 1).Concat(extraField).ToArray();

			// The reader skips field 99, so the result equals the unmodified record.
			Assert.Equal(config.ToString(), TMemoryBuffer.DeSerialize<TBinaryProtocol>(extended, typeof(ConnectionConfig)).ToString());
		}
	}
}
