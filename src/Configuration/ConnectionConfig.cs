/*
 * Holds the settings for one connection as a Thrift struct and moves it to and from a Thrift
 * protocol stream. Write emits seven fields numbered 1 to 7. Read accepts them in any order, skips
 * unknown or mistyped fields, and afterwards rejects the struct unless all seven arrived. The
 * properties overlap with CentralHubConfig but carry different field IDs (ServerPriority is 5 here
 * and 4 there, for example), so the two structs do not share a wire layout. ToString renders the
 * values for logs.
 */
using System;
using System.Text;
using Thrift.Protocol;
using Thrift.Transport;


namespace Thrift.Configuration
{
    [Serializable]
    public class ConnectionConfig : TBase
    {

        /// <summary>
        /// Must be non-null before Write. It is the only property Write null-checks, since the rest
        /// are value types.
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Enum properties are sent as ints and cast back on Read without checking that the number
        /// names a defined member.
        /// </summary>
        public TransportType TransportType { get; set; }

        public ProtocolType ProtocolType { get; set; }

        public ServerType ServerType { get; set; }

        public ServerPriority ServerPriority { get; set; }

        /// <summary>
        /// Timeouts pass through as raw 32-bit integers; zero or negative values are neither
        /// rejected nor adjusted.
        /// </summary>
        public int ServerTimeout { get; set; }

        public int ClientTimeout { get; set; }

        /// <summary>
        /// Leaves Address null, so an instance built this way cannot be written until Address is
        /// set.
        /// </summary>
        public ConnectionConfig() {
        }

        /// <summary>
        /// Copies the arguments as given; a null address is accepted here and only rejected when
        /// Write runs.
        /// </summary>
        public ConnectionConfig(string address, TransportType transportType, ProtocolType protocolType, ServerType serverType, ServerPriority serverPriority, int serverTimeout, int clientTimeout) : this() {
            this.Address = address;
            this.TransportType = transportType;
            this.ProtocolType = protocolType;
            this.ServerType = serverType;
            this.ServerPriority = serverPriority;
            this.ServerTimeout = serverTimeout;
            this.ClientTimeout = clientTimeout;
        }

        /// <summary>
        /// Reads one ConnectionConfig struct from iprot into this instance. Properties are assigned
        /// as they arrive, so a later missing-field exception leaves earlier ones already
        /// overwritten.
        /// </summary>
        public void Read (TProtocol iprot)
        {
            // Raises the protocol's nesting count for this struct; the finally block lowers it
            // again on every exit, including a thrown exception.
            iprot.IncrementRecursionDepth();
            try
            {
                // Each flag records that its field arrived with the expected ID and wire type; the
                // loop sets them and the checks after it read them.
                bool isset_address = false;
                bool isset_transportType = false;
                bool isset_protocolType = false;
                bool isset_serverType = false;
                bool isset_serverPriority = false;
                bool isset_serverTimeout = false;
                bool isset_clientTimeout = false;
                TField field;
                iprot.ReadStructBegin();
                // Loops until a Stop field; repeated IDs simply overwrite, so the last occurrence
                // wins.
                while (true)
                {
                    field = iprot.ReadFieldBegin();
                    if (field.Type == TType.Stop) { 
                        break;
                    }
                    switch (field.ID)
                    {
                        case 1:
                            // A field whose ID matches but whose wire type does not is skipped,
                            // not converted: an Address sent as I32 leaves isset_address false,
                            // and the read fails with "Address not set".
                            if (field.Type == TType.String) {
                                Address = iprot.ReadString();
                                isset_address = true;
                            } else { 
                                TProtocolUtil.Skip(iprot, field.Type);
                            }
                            break;
                        case 2:
                            if (field.Type == TType.I32) {
                                TransportType = (TransportType)iprot.ReadI32();
                                isset_transportType = true;
                            } else { 
                                TProtocolUtil.Skip(iprot, field.Type);
                            }
                            break;
                        case 3:
                            if (field.Type == TType.I32) {
                                ProtocolType = (ProtocolType)iprot.ReadI32();
                                isset_protocolType = true;
                            } else { 
                                TProtocolUtil.Skip(iprot, field.Type);
                            }
                            break;
                        case 4:
                            if (field.Type == TType.I32) {
                                ServerType = (ServerType)iprot.ReadI32();
                                isset_serverType = true;
                            } else { 
                                TProtocolUtil.Skip(iprot, field.Type);
                            }
                            break;
                        case 5:
                            if (field.Type == TType.I32) {
                                ServerPriority = (ServerPriority)iprot.ReadI32();
                                isset_serverPriority = true;
                            } else { 
                                TProtocolUtil.Skip(iprot, field.Type);
                            }
                            break;
                        case 6:
                            if (field.Type == TType.I32) {
                                ServerTimeout = iprot.ReadI32();
                                isset_serverTimeout = true;
                            } else { 
                                TProtocolUtil.Skip(iprot, field.Type);
                            }
                            break;
                        case 7:
                            if (field.Type == TType.I32) {
                                ClientTimeout = iprot.ReadI32();
                                isset_clientTimeout = true;
                            } else { 
                                TProtocolUtil.Skip(iprot, field.Type);
                            }
                            break;
                        // Unknown IDs, such as 8 or 0, are skipped, so extra fields from a larger
                        // struct do not break reading.
                        default: 
                            TProtocolUtil.Skip(iprot, field.Type);
                            break;
                    }
                    iprot.ReadFieldEnd();
                }
                iprot.ReadStructEnd();
                // Validation runs in ID order and stops at the first gap: with fields 1, 2 and 6
                // present, the error names ProtocolType (field 3).
                if (!isset_address)
                    throw new TProtocolException(TProtocolException.INVALID_DATA, "required field Address not set");
                if (!isset_transportType)
                    throw new TProtocolException(TProtocolException.INVALID_DATA, "required field TransportType not set");
                if (!isset_protocolType)
                    throw new TProtocolException(TProtocolException.INVALID_DATA, "required field ProtocolType not set");
                if (!isset_serverType)
                    throw new TProtocolException(TProtocolException.INVALID_DATA, "required field ServerType not set");
                if (!isset_serverPriority)
                    throw new TProtocolException(TProtocolException.INVALID_DATA, "required field ServerPriority not set");
                if (!isset_serverTimeout)
                    throw new TProtocolException(TProtocolException.INVALID_DATA, "required field ServerTimeout not set");
                if (!isset_clientTimeout)
                    throw new TProtocolException(TProtocolException.INVALID_DATA, "required field ClientTimeout not set");
            }
            finally
            {
                iprot.DecrementRecursionDepth();
            }
        }

        /// <summary>
        /// Writes the seven fields in ID order with the IDs and wire types Read matches on, so both
        /// methods must change together.
        /// </summary>
        public void Write(TProtocol oprot) {
            oprot.IncrementRecursionDepth();
            try
            {
                TStruct struc = new TStruct("ConnectionConfig");
                oprot.WriteStructBegin(struc);
                // A single TField is reused, with each field overwriting Name, Type and ID before
                // it is begun.
                TField field = new TField();
                // The Address check follows WriteStructBegin, so a null Address throws after the
                // struct header has already reached the protocol.
                if (Address == null)
                    throw new TProtocolException(TProtocolException.INVALID_DATA, "required field Address not set");
                field.Name = "address";
                field.Type = TType.String;
                field.ID = 1;
                oprot.WriteFieldBegin(field);
                oprot.WriteString(Address);
                oprot.WriteFieldEnd();
                field.Name = "transportType";
                field.Type = TType.I32;
                field.ID = 2;
                oprot.WriteFieldBegin(field);
                oprot.WriteI32((int)TransportType);
                oprot.WriteFieldEnd();
                field.Name = "protocolType";
                field.Type = TType.I32;
                field.ID = 3;
                oprot.WriteFieldBegin(field);
                oprot.WriteI32((int)ProtocolType);
                oprot.WriteFieldEnd();
                field.Name = "serverType";
                field.Type = TType.I32;
                field.ID = 4;
                oprot.WriteFieldBegin(field);
                oprot.WriteI32((int)ServerType);
                oprot.WriteFieldEnd();
                field.Name = "serverPriority";
                field.Type = TType.I32;
                field.ID = 5;
                oprot.WriteFieldBegin(field);
                oprot.WriteI32((int)ServerPriority);
                oprot.WriteFieldEnd();
                field.Name = "serverTimeout";
                field.Type = TType.I32;
                field.ID = 6;
                oprot.WriteFieldBegin(field);
                oprot.WriteI32(ServerTimeout);
                oprot.WriteFieldEnd();
                field.Name = "clientTimeout";
                field.Type = TType.I32;
                field.ID = 7;
                oprot.WriteFieldBegin(field);
                oprot.WriteI32(ClientTimeout);
                oprot.WriteFieldEnd();
                // The Stop field ends the reader's field loop.
                oprot.WriteFieldStop();
                oprot.WriteStructEnd();
            }
            finally
            {
                oprot.DecrementRecursionDepth();
            }
        }

        /// <summary>
        /// Produces text like ConnectionConfig(Address: ..., TransportType: ..., ...). A null
        /// Address appends nothing, and enums print by member name when one matches.
        /// </summary>
        public override string ToString() {
            StringBuilder __sb = new StringBuilder("ConnectionConfig(");
            __sb.Append("Address: ");
            __sb.Append(Address);
            __sb.Append(", TransportType: ");
            __sb.Append(TransportType);
            __sb.Append(", ProtocolType: ");
            __sb.Append(ProtocolType);
            __sb.Append(", ServerType: ");
            __sb.Append(ServerType);
            __sb.Append(", ServerPriority: ");
            __sb.Append(ServerPriority);
            __sb.Append(", ServerTimeout: ");
            __sb.Append(ServerTimeout);
            __sb.Append(", ClientTimeout: ");
            __sb.Append(ClientTimeout);
            __sb.Append(")");
            return __sb.ToString();
        }
    }

}
