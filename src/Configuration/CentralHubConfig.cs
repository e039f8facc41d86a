/*
 * Holds the settings of a central hub endpoint as a Thrift struct and converts it to and from a
 * Thrift protocol stream. Write emits the nine properties as fields numbered 1 to 9 in a fixed
 * order. Read accepts them in any order, skips unknown or mistyped fields, and then rejects the
 * struct unless all nine arrived. Both methods bracket their work with the protocol's
 * recursion-depth counter and release it in a finally block. ToString renders the same properties
 * for logs and debugging, without validation.
 */
using System;
using System.Text;
using Thrift.Protocol;
using Thrift.Transport;


namespace Thrift.Configuration
{
    /// <summary>
    /// Serializable marks instances for .NET runtime serialization, which is separate from the
    /// Thrift Read and Write path below.
    /// </summary>
    [Serializable]
    public class CentralHubConfig : TBase
    {

        public bool IsCentralHub { get; set; }

        /// <summary>
        /// Like Address, this must be non-null before Write is called, or Write throws a
        /// TProtocolException.
        /// </summary>
        public string CentralHubHandlerType { get; set; }

        public string Address { get; set; }

        /// <summary>
        /// Enum properties travel as their underlying int, and Read casts whatever int arrives, so
        /// a value with no named member is stored as-is rather than rejected.
        /// </summary>
        public ServerPriority ServerPriority { get; set; }

        public ServerType ServerType { get; set; }

        public TransportType TransportType { get; set; }

        public ProtocolType ProtocolType { get; set; }

        /// <summary>
        /// Both timeouts are written and read as raw 32-bit integers with no range check, so zero
        /// or negative values pass through unchanged.
        /// </summary>
        public int ServerTimeout { get; set; }

        public int ClientTimeout { get; set; }

        /// <summary>
        /// Leaves both strings null and every other property at its default (false, 0, or the enum
        /// value 0), so Write fails until CentralHubHandlerType and Address are assigned.
        /// </summary>
        public CentralHubConfig() {
        }

        /// <summary>
        /// Chains to the parameterless constructor and copies each argument into its property
        /// without validation; null strings are accepted here and only caught by Write.
        /// </summary>
        public CentralHubConfig(bool isCentralHub, string centralHubHandlerType, string address, ServerPriority serverPriority, ServerType serverType, TransportType transportType, ProtocolType protocolType, int serverTimeout, int clientTimeout) : this() {
            this.IsCentralHub = isCentralHub;
            this.CentralHubHandlerType = centralHubHandlerType;
            this.Address = address;
            this.ServerPriority = serverPriority;
            this.ServerType = serverType;
            this.TransportType = transportType;
            this.ProtocolType = protocolType;
            this.ServerTimeout = serverTimeout;
            this.ClientTimeout = clientTimeout;
        }

        /// <summary>
        /// Populates this instance from iprot, overwriting properties as fields are read. If a
        /// required field is missing, the exception comes after earlier properties were already
        /// replaced, so the object can be left partly updated.
        /// </summary>
        public void Read (TProtocol iprot)
        {
            // Counts this struct toward the protocol's nesting limit; the matching decrement sits
            // in the finally block so the counter stays balanced even when reading throws.
            iprot.IncrementRecursionDepth();
            try
            {
                // One flag per required field, set only when a field with the right ID and wire
                // type is read; these drive the checks after the loop.
                bool isset_isCentralHub = false;
                bool isset_centralHubHandlerType = false;
                bool isset_address = false;
                bool isset_serverPriority = false;
                bool isset_serverType = false;
                bool isset_transportType = false;
                bool isset_protocolType = false;
                bool isset_serverTimeout = false;
                bool isset_clientTimeout = false;
                TField field;
                iprot.ReadStructBegin();
                // Fields may arrive in any order, and if the same ID appears twice the later value
                // overwrites the earlier one.
                while (true)
                {
                    field = iprot.ReadFieldBegin();
                    // A Stop-typed field marks the end of the struct and is the only normal exit
                    // from this loop.
                    if (field.Type == TType.Stop) { 
                        break;
                    }
                    switch (field.ID)
                    {
                        case 1:
                            // The wire type must match as well as the ID. A field 1 sent as an I32
                            // is skipped and leaves isset_isCentralHub false, which fails
                            // validation later unless a correctly typed field 1 also arrives.
                            if (field.Type == TType.Bool) {
                                IsCentralHub = iprot.ReadBool();
                                isset_isCentralHub = true;
                            } else { 
                                TProtocolUtil.Skip(iprot, field.Type);
                            }
                            break;
                        case 2:
                            if (field.Type == TType.String) {
                                CentralHubHandlerType = iprot.ReadString();
                                isset_centralHubHandlerType = true;
                            } else { 
                                TProtocolUtil.Skip(iprot, field.Type);
                            }
                            break;
                        case 3:
                            if (field.Type == TType.String) {
                                Address = iprot.ReadString();
                                isset_address = true;
                            } else { 
                                TProtocolUtil.Skip(iprot, field.Type);
                            }
                            break;
                        case 4:
                            if (field.Type == TType.I32) {
                                ServerPriority = (ServerPriority)iprot.ReadI32();
                                isset_serverPriority = true;
                            } else { 
                                TProtocolUtil.Skip(iprot, field.Type);
                            }
                            break;
                        case 5:
                            if (field.Type == TType.I32) {
                                ServerType = (ServerType)iprot.ReadI32();
                                isset_serverType = true;
                            } else { 
                                TProtocolUtil.Skip(iprot, field.Type);
                            }
                            break;
                        case 6:
                            if (field.Type == TType.I32) {
                                TransportType = (TransportType)iprot.ReadI32();
                                isset_transportType = true;
                            } else { 
                                TProtocolUtil.Skip(iprot, field.Type);
                            }
                            break;
                        case 7:
                            if (field.Type == TType.I32) {
                                ProtocolType = (ProtocolType)iprot.ReadI32();
                                isset_protocolType = true;
                            } else { 
                                TProtocolUtil.Skip(iprot, field.Type);
                            }
                            break;
                        case 8:
                            if (field.Type == TType.I32) {
                                ServerTimeout = iprot.ReadI32();
                                isset_serverTimeout = true;
                            } else { 
                                TProtocolUtil.Skip(iprot, field.Type);
                            }
                            break;
                        case 9:
                            if (field.Type == TType.I32) {
                                ClientTimeout = iprot.ReadI32();
                                isset_clientTimeout = true;
                            } else { 
                                TProtocolUtil.Skip(iprot, field.Type);
                            }
                            break;
                        // Unknown field IDs are skipped, so a stream carrying extra fields still
                        // reads.
                        default: 
                            TProtocolUtil.Skip(iprot, field.Type);
                            break;
                    }
                    iprot.ReadFieldEnd();
                }
                iprot.ReadStructEnd();
                // Checks run in field-number order and the first missing field is reported: a
                // stream with only fields 1 and 3 throws "CentralHubHandlerType not set" even
                // though fields 4 to 9 are absent too.
                if (!isset_isCentralHub)
                    throw new TProtocolException(TProtocolException.INVALID_DATA, "required field IsCentralHub not set");
                if (!isset_centralHubHandlerType)
                    throw new TProtocolException(TProtocolException.INVALID_DATA, "required field CentralHubHandlerType not set");
                if (!isset_address)
                    throw new TProtocolException(TProtocolException.INVALID_DATA, "required field Address not set");
                if (!isset_serverPriority)
                    throw new TProtocolException(TProtocolException.INVALID_DATA, "required field ServerPriority not set");
                if (!isset_serverType)
                    throw new TProtocolException(TProtocolException.INVALID_DATA, "required field ServerType not set");
                if (!isset_transportType)
                    throw new TProtocolException(TProtocolException.INVALID_DATA, "required field TransportType not set");
                if (!isset_protocolType)
                    throw new TProtocolException(TProtocolException.INVALID_DATA, "required field ProtocolType not set");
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
        /// Serialises every property as fields 1 to 9 with the same IDs and wire types Read
        /// expects; changing an ID or type here without changing Read breaks round-trips.
        /// </summary>
        public void Write(TProtocol oprot) {
            oprot.IncrementRecursionDepth();
            try
            {
                TStruct struc = new TStruct("CentralHubConfig");
                oprot.WriteStructBegin(struc);
                // One TField is reused for all nine fields; Name, Type and ID are all reset before
                // each WriteFieldBegin, so nothing carries over.
                TField field = new TField();
                field.Name = "isCentralHub";
                field.Type = TType.Bool;
                field.ID = 1;
                oprot.WriteFieldBegin(field);
                oprot.WriteBool(IsCentralHub);
                oprot.WriteFieldEnd();
                // Only the two strings are null-checked because the other properties are value
                // types. The throw comes after the struct header and field 1 were already written,
                // so the protocol holds partial output.
                if (CentralHubHandlerType == null)
                    throw new TProtocolException(TProtocolException.INVALID_DATA, "required field CentralHubHandlerType not set");
                field.Name = "centralHubHandlerType";
                field.Type = TType.String;
                field.ID = 2;
                oprot.WriteFieldBegin(field);
                oprot.WriteString(CentralHubHandlerType);
                oprot.WriteFieldEnd();
                if (Address == null)
                    throw new TProtocolException(TProtocolException.INVALID_DATA, "required field Address not set");
                field.Name = "address";
                field.Type = TType.String;
                field.ID = 3;
                oprot.WriteFieldBegin(field);
                oprot.WriteString(Address);
                oprot.WriteFieldEnd();
                field.Name = "serverPriority";
                field.Type = TType.I32;
                field.ID = 4;
                oprot.WriteFieldBegin(field);
                oprot.WriteI32((int)ServerPriority);
                oprot.WriteFieldEnd();
                field.Name = "serverType";
                field.Type = TType.I32;
                field.ID = 5;
                oprot.WriteFieldBegin(field);
                oprot.WriteI32((int)ServerType);
                oprot.WriteFieldEnd();
                field.Name = "transportType";
                field.Type = TType.I32;
                field.ID = 6;
                oprot.WriteFieldBegin(field);
                oprot.WriteI32((int)TransportType);
                oprot.WriteFieldEnd();
                field.Name = "protocolType";
                field.Type = TType.I32;
                field.ID = 7;
                oprot.WriteFieldBegin(field);
                oprot.WriteI32((int)ProtocolType);
                oprot.WriteFieldEnd();
                field.Name = "serverTimeout";
                field.Type = TType.I32;
                field.ID = 8;
                oprot.WriteFieldBegin(field);
                oprot.WriteI32(ServerTimeout);
                oprot.WriteFieldEnd();
                field.Name = "clientTimeout";
                field.Type = TType.I32;
                field.ID = 9;
                oprot.WriteFieldBegin(field);
                oprot.WriteI32(ClientTimeout);
                oprot.WriteFieldEnd();
                // The Stop marker is what ends Read's field loop on the receiving side.
                oprot.WriteFieldStop();
                oprot.WriteStructEnd();
            }
            finally
            {
                oprot.DecrementRecursionDepth();
            }
        }

        /// <summary>
        /// Builds one line of text such as CentralHubConfig(IsCentralHub: True,
        /// CentralHubHandlerType: ..., ...), with enums shown by member name, or by number when the
        /// value has no named member.
        /// </summary>
        public override string ToString() {
            StringBuilder __sb = new StringBuilder("CentralHubConfig(");
            __sb.Append("IsCentralHub: ");
            __sb.Append(IsCentralHub);
            __sb.Append(", CentralHubHandlerType: ");
            // A null string appends nothing, so an unset value shows as an empty slot rather than
            // throwing.
            __sb.Append(CentralHubHandlerType);
            __sb.Append(", Address: ");
            __sb.Append(Address);
            __sb.Append(", ServerPriority: ");
            __sb.Append(ServerPriority);
            __sb.Append(", ServerType: ");
            __sb.Append(ServerType);
            __sb.Append(", TransportType: ");
            __sb.Append(TransportType);
            __sb.Append(", ProtocolType: ");
            __sb.Append(ProtocolType);
            __sb.Append(", ServerTimeout: ");
            __sb.Append(ServerTimeout);
            __sb.Append(", ClientTimeout: ");
            __sb.Append(ClientTimeout);
            __sb.Append(")");
            return __sb.ToString();
        }
    }

}
