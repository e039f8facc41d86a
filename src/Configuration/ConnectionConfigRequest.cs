/*
 * Carries the hub's calls over a Thrift protocol in both directions. On the calling side, Client
 * writes a named Call message with an argument struct, then reads the reply into a result struct,
 * holding callLock_ across both steps. On the serving side, Processor reads the message name,
 * looks it up in processMap_, decodes the arguments, asks an ISyncServer for the answer and writes
 * a Reply or Exception message under the same name and sequence id. Handler is that ISyncServer:
 * each interface call is turned into a named Invoke with an object array. All the argument and
 * result structs frame their fields through the shared ReadFields and WriteFields helpers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Thrift.Protocol;
using Thrift.Proxy;
using Thrift.Transport;


namespace Thrift.Configuration
{
    /// <summary>
    /// The central hub's service: it hands out connection settings by service name, and multicast
    /// addresses by the address of the main connection.
    /// </summary>
    public class ConnectionConfigRequest
    {
        /// <summary>
        /// Processor dispatches to these four operations, and their names match the message names
        /// the Client sends and the keys of processMap_.
        /// </summary>
        public interface ISyncServer
        {
            ConnectionConfig GetConnectionConfig(string typeName, int processId, List<string> functionList, string extraInfo);
            ConnectionConfig GetMulticastConnectionConfig(string mainConnectionAddress, string typeName, bool isClient, int processId, List<string> functionList, string extraInfo);
            void validate_ping();
            List<string> validate_function_list();
        }

        /// <summary>
        /// The Try calls ask the proxy first and give false and null when it refuses them. One
        /// call at a time goes over the connection.
        /// </summary>
        public class Client : ClientProxy
        {
            /// <summary>
            /// Both fields hold the same protocol object, so requests and replies share one
            /// transport and one stream position.
            /// </summary>
            private TProtocol iprot_;
            private TProtocol oprot_;
            /// <summary>
            /// Rises by one for each message sent, so the first call carries 1. Receive does not
            /// compare the reply's id with it; replies are matched only because every caller shown
            /// keeps a send and its receive together under callLock_.
            /// </summary>
            private int seqid_;
            private readonly object callLock_ = new object();

            public Client(TProtocol prot)
            {
                iprot_ = prot;
                oprot_ = prot;
            }

            /// <summary>
            /// Gives false with a null result only when Ensure refuses. Once Ensure passes, a
            /// transport or application exception from the call is thrown rather than turned into
            /// false. A true return may still carry a null result when the hub answered without a
            /// config.
            /// </summary>
            public bool TryGetConnectionConfig(string typeName, int processId, List<string> functionList, string extraInfo, out ConnectionConfig result)
            {
                result = null;
                if (!clientProxy.Ensure("TryGetConnectionConfig"))
                    return false;
                result = GetConnectionConfig(typeName, processId, functionList, extraInfo);
                return true;
            }

            /// <summary>
            /// Follows the same rules as TryGetConnectionConfig; a true return with a null result
            /// means the hub answered with no config.
            /// </summary>
            public bool TryGetMulticastConnectionConfig(string mainConnectionAddress, string typeName, bool isClient, int processId, List<string> functionList, string extraInfo, out ConnectionConfig result)
            {
                result = null;
                if (!clientProxy.Ensure("TryGetMulticastConnectionConfig"))
                    return false;
                result = GetMulticastConnectionConfig(mainConnectionAddress, typeName, isClient, processId, functionList, extraInfo);
                return true;
            }

            protected ConnectionConfig GetConnectionConfig(string typeName, int processId, List<string> functionList, string extraInfo)
            {
                // The lock spans the request and its reply. Without it, another thread could write
                // its request between this one's request and reply and then read the wrong reply
                // from the shared stream.
                lock (callLock_)
                {
                    send_GetConnectionConfig(typeName, processId, functionList, extraInfo);
                    return recv_GetConnectionConfig();
                }
            }

            protected void send_GetConnectionConfig(string typeName, int processId, List<string> functionList, string extraInfo)
            {
                // Null strings and a null list are left out of the message; ProcessId is always
                // written.
                var args = new GetConnectionConfig_args();
                args.TypeName = typeName;
                args.ProcessId = processId;
                args.FunctionList = functionList;
                args.ExtraInfo = extraInfo;
                Send("GetConnectionConfig", args);
            }

            protected ConnectionConfig recv_GetConnectionConfig()
            {
                // A reply with no field 0 leaves Success null, so the caller gets null. An
                // Exception reply throws inside Receive instead.
                var result = new ConfigResult();
                Receive(result);
                return result.Success;
            }

            protected ConnectionConfig GetMulticastConnectionConfig(string mainConnectionAddress, string typeName, bool isClient, int processId, List<string> functionList, string extraInfo)
            {
                // Uses the same lock as GetConnectionConfig, so a config call and a multicast call
                // never interleave on the connection.
                lock (callLock_)
                {
                    send_GetMulticastConnectionConfig(mainConnectionAddress, typeName, isClient, processId, functionList, extraInfo);
                    return recv_GetMulticastConnectionConfig();
                }
            }

            protected void send_GetMulticastConnectionConfig(string mainConnectionAddress, string typeName, bool isClient, int processId, List<string> functionList, string extraInfo)
            {
                var args = new GetMulticastConnectionConfig_args();
                args.MainConnectionAddress = mainConnectionAddress;
                args.TypeName = typeName;
                args.IsClient = isClient;
                args.ProcessId = processId;
                args.FunctionList = functionList;
                args.ExtraInfo = extraInfo;
                Send("GetMulticastConnectionConfig", args);
            }

            protected ConnectionConfig recv_GetMulticastConnectionConfig()
            {
                var result = new ConfigResult();
                Receive(result);
                return result.Success;
            }

            /// <summary>
            /// Skipped while a call is in flight: the connection is evidently alive, and the
            /// heartbeat on the main thread must not wait for a call that may wait for that thread.
            /// </summary>
            protected void validate_ping()
            {
                // With no timeout, TryEnter returns false at once when another thread holds the
                // lock, so the ping is dropped without error or waiting. The monitor is reentrant,
                // so a thread that already holds the lock enters again.
                if (!Monitor.TryEnter(callLock_))
                    return;
                try
                {
                    send_validate_ping();
                    recv_validate_ping();
                }
                finally
                {
                    // Releasing in finally matters: if a failed send or receive kept the lock,
                    // every later call and ping on this client would block or be skipped for good.
                    Monitor.Exit(callLock_);
                }
            }

            protected void send_validate_ping()
            {
                // The argument struct has no fields, so on the wire it is only a struct header, a
                // stop marker and a struct end.
                Send("validate_ping", new EmptyStruct());
            }

            protected void recv_validate_ping()
            {
                // Any fields in the reply are skipped, because EmptyStruct knows none.
                Receive(new EmptyStruct());
            }

            protected List<string> validate_function_list()
            {
                lock (callLock_)
                {
                    send_validate_function_list();
                    return recv_validate_function_list();
                }
            }

            protected void send_validate_function_list()
            {
                Send("validate_function_list", new EmptyStruct());
            }

            protected List<string> recv_validate_function_list()
            {
                // A reply with no list in field 0 gives null.
                var result = new FunctionListResult();
                Receive(result);
                return result.Success;
            }

            private void Send(string name, TBase args)
            {
                // The header names the method and has type Call. The sequence id is incremented
                // before it is used.
                oprot_.WriteMessageBegin(new TMessage(name, TMessageType.Call, ++seqid_));
                args.Write(oprot_);
                oprot_.WriteMessageEnd();
                // Without the flush, a buffering transport could keep the request while Receive
                // waits for a reply that never comes.
                oprot_.Transport.Flush();
            }

            private void Receive(TBase result)
            {
                TMessage msg = iprot_.ReadMessageBegin();
                // An Exception message carries a TApplicationException body. Reading that body and
                // the message end before throwing leaves the stream at the start of the next
                // message, so the connection can serve later calls.
                if (msg.Type == TMessageType.Exception)
                {
                    TApplicationException x = TApplicationException.Read(iprot_);
                    iprot_.ReadMessageEnd();
                    throw x;
                }
                // Any other message type is read as the expected result. Its name and sequence id
                // are not checked.
                result.Read(iprot_);
                iprot_.ReadMessageEnd();
            }
        }

        /// <summary>
        /// Reads each call, answers it from the ISyncServer, and answers an unknown method or a
        /// failed handler with a TApplicationException.
        /// </summary>
        public class Processor : TProcessor
        {
            /// <summary>
            /// Each function reads the argument struct, ends the input message, calls the interface
            /// and returns the struct to write as the reply.
            /// </summary>
            private delegate TBase ProcessFunction(TProtocol iprot);

            private ISyncServer iface_;
            /// <summary>
            /// Keyed by the method name in the incoming message header; the constructor fills it
            /// with the four ISyncServer operations.
            /// </summary>
            private Dictionary<string, ProcessFunction> processMap_ = new Dictionary<string, ProcessFunction>();

            public Processor(ISyncServer iface)
            {
                iface_ = iface;
                processMap_["GetConnectionConfig"] = GetConnectionConfig_Process;
                processMap_["GetMulticastConnectionConfig"] = GetMulticastConnectionConfig_Process;
                processMap_["validate_ping"] = validate_ping_Process;
                processMap_["validate_function_list"] = validate_function_list_Process;
            }

            public bool Process(TProtocol iprot, TProtocol oprot)
            {
                TMessage msg = iprot.ReadMessageBegin();
                ProcessFunction fn;
                TBase result = null;
                TApplicationException x = null;
                // For an unknown name, the whole argument struct is skipped so the input stream
                // reaches the next message. The caller then gets an UnknownMethod exception reply
                // instead of a closed connection.
                if (!processMap_.TryGetValue(msg.Name, out fn))
                {
                    TProtocolUtil.Skip(iprot, TType.Struct);
                    iprot.ReadMessageEnd();
                    x = new TApplicationException(TApplicationException.ExceptionType.UnknownMethod, "Invalid method name: '" + msg.Name + "'");
                }
                else
                {
                    try
                    {
                        result = fn(iprot);
                    }
                    catch (TTransportException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        x = new TApplicationException(TApplicationException.ExceptionType.InternalError, ex.Message);
                    }
                }

                // The reply repeats the request's name and SeqID. For an unknown method nothing
                // was read into result, so x is always set in that case and the null result is
                // never written.
                if (x != null)
                {
                    oprot.WriteMessageBegin(new TMessage(msg.Name, TMessageType.Exception, msg.SeqID));
                    x.Write(oprot);
                }
                else
                {
                    oprot.WriteMessageBegin(new TMessage(msg.Name, TMessageType.Reply, msg.SeqID));
                    result.Write(oprot);
                }
                oprot.WriteMessageEnd();
                oprot.Transport.Flush();
                // Returns true on every path that finishes; Process ends early only by throwing.
                return true;
            }

            private TBase GetConnectionConfig_Process(TProtocol iprot)
            {
                var args = new GetConnectionConfig_args();
                // The arguments and message end are read before the handler runs, so the input is
                // fully consumed even if the handler throws. If the handler returns null, the
                // result is sent with no success field.
                args.Read(iprot);
                iprot.ReadMessageEnd();
                var result = new ConfigResult();
                result.Success = iface_.GetConnectionConfig(args.TypeName, args.ProcessId, args.FunctionList, args.ExtraInfo);
                return result;
            }

            private TBase GetMulticastConnectionConfig_Process(TProtocol iprot)
            {
                var args = new GetMulticastConnectionConfig_args();
                args.Read(iprot);
                iprot.ReadMessageEnd();
                var result = new ConfigResult();
                result.Success = iface_.GetMulticastConnectionConfig(args.MainConnectionAddress, args.TypeName, args.IsClient, args.ProcessId, args.FunctionList, args.ExtraInfo);
                return result;
            }

            /// <summary>
            /// Reads and discards the empty argument struct; the reply is an empty struct as well.
            /// </summary>
            private TBase validate_ping_Process(TProtocol iprot)
            {
                new EmptyStruct().Read(iprot);
                iprot.ReadMessageEnd();
                iface_.validate_ping();
                return new EmptyStruct();
            }

            /// <summary>
            /// The function list comes from the interface, which in Handler goes through Invoke to
            /// the virtual validate_function_list.
            /// </summary>
            private TBase validate_function_list_Process(TProtocol iprot)
            {
                new EmptyStruct().Read(iprot);
                iprot.ReadMessageEnd();
                var result = new FunctionListResult();
                result.Success = iface_.validate_function_list();
                return result;
            }
        }

        /// <summary>
        /// Every call reaches the main thread through Invoke; the concrete handler implements the
        /// two public methods.
        /// </summary>
        public abstract class Handler : HandlerProxy, ISyncServer
        {
            /// <summary>
            /// Packs the arguments, in parameter order, into an object array for Invoke. The as
            /// cast turns a result of any other type into null, which goes out as no success field.
            /// </summary>
            ConnectionConfig ISyncServer.GetConnectionConfig(string typeName, int processId, List<string> functionList, string extraInfo)
            {
                return Invoke("GetConnectionConfig", new object[] { typeName, processId, functionList, extraInfo }) as ConnectionConfig;
            }

            ConnectionConfig ISyncServer.GetMulticastConnectionConfig(string mainConnectionAddress, string typeName, bool isClient, int processId, List<string> functionList, string extraInfo)
            {
                return Invoke("GetMulticastConnectionConfig", new object[] { mainConnectionAddress, typeName, isClient, processId, functionList, extraInfo }) as ConnectionConfig;
            }

            /// <summary>
            /// validate_ping's own result is ignored; the caller only sees that the call came back.
            /// </summary>
            void ISyncServer.validate_ping()
            {
                Invoke("validate_ping", new object[0]);
            }

            List<string> ISyncServer.validate_function_list()
            {
                return Invoke("validate_function_list", new object[0]) as List<string>;
            }

            /// <summary>
            /// These two are what a concrete hub must supply; Invoke is expected to reach them by
            /// the names passed above.
            /// </summary>
            public abstract ConnectionConfig GetConnectionConfig(string typeName, int processId, List<string> functionList, string extraInfo);

            public abstract ConnectionConfig GetMulticastConnectionConfig(string mainConnectionAddress, string typeName, bool isClient, int processId, List<string> functionList, string extraInfo);

            /// <summary>
            /// The functions this server offers its clients.
            /// </summary>
            protected virtual List<string> validate_function_list()
            {
                // Lists the same four names that Processor registers; an override can offer a
                // different list.
                return new List<string> { "GetConnectionConfig", "GetMulticastConnectionConfig", "validate_ping", "validate_function_list" };
            }
        }

        /// <summary>
        /// Writes a header with the element type and count, then each string. Every caller shown
        /// checks the list for null first, because a null list would throw on Count.
        /// </summary>
        private static void WriteStringList(TProtocol oprot, List<string> list)
        {
            oprot.WriteListBegin(new TList(TType.String, list.Count));
            foreach (string item in list)
            {
                oprot.WriteString(item);
            }
            oprot.WriteListEnd();
        }

        private static List<string> ReadStringList(TProtocol iprot)
        {
            TList listHeader = iprot.ReadListBegin();
            // Sizes the list from the header count, so a header of 3 reads exactly three strings.
            var list = new List<string>(listHeader.Count);
            for (int i = 0; i < listHeader.Count; i++)
            {
                list.Add(iprot.ReadString());
            }
            iprot.ReadListEnd();
            return list;
        }

        /// <summary>
        /// Reads a struct's fields, handing each to readField, which returns false for a field
        /// it does not know; such fields are skipped.
        /// </summary>
        private static void ReadFields(TProtocol iprot, Func<TField, bool> readField)
        {
            // Lets the protocol count how deeply structs nest, as ConnectionConfig does inside
            // ConfigResult. The finally keeps that count right even when a read throws.
            iprot.IncrementRecursionDepth();
            try
            {
                iprot.ReadStructBegin();
                while (true)
                {
                    TField field = iprot.ReadFieldBegin();
                    // The stop marker that WriteFields writes last ends the struct.
                    if (field.Type == TType.Stop)
                    {
                        break;
                    }
                    if (!readField(field))
                    {
                        // Skipping by the field's type keeps the stream aligned. For example, a
                        // processId sent as a string is skipped and ProcessId stays 0. The field
                        // end is read whether the field was known or skipped.
                        TProtocolUtil.Skip(iprot, field.Type);
                    }
                    iprot.ReadFieldEnd();
                }
                iprot.ReadStructEnd();
            }
            finally
            {
                iprot.DecrementRecursionDepth();
            }
        }

        private static void WriteFields(TProtocol oprot, string structName, Action writeFields)
        {
            oprot.IncrementRecursionDepth();
            try
            {
                // The struct name is written here, though ReadFields never checks it.
                oprot.WriteStructBegin(new TStruct(structName));
                writeFields();
                // The stop marker is written after the caller's fields, and ReadFields relies on
                // it to end the loop.
                oprot.WriteFieldStop();
                oprot.WriteStructEnd();
            }
            finally
            {
                oprot.DecrementRecursionDepth();
            }
        }

        /// <summary>
        /// Field ids 1 to 4 follow the parameter order of GetConnectionConfig; both sides must
        /// agree on id and type.
        /// </summary>
        public class GetConnectionConfig_args : TBase
        {
            public string TypeName { get; set; }

            public int ProcessId { get; set; }

            public List<string> FunctionList { get; set; }

            public string ExtraInfo { get; set; }

            public void Read(TProtocol iprot)
            {
                ReadFields(iprot, field =>
                {
                    // A field is accepted only when its id and its wire type both match; anything
                    // else goes back to ReadFields to be skipped.
                    if (field.ID == 1 && field.Type == TType.String)
                        TypeName = iprot.ReadString();
                    else if (field.ID == 2 && field.Type == TType.I32)
                        ProcessId = iprot.ReadI32();
                    else if (field.ID == 3 && field.Type == TType.List)
                        FunctionList = ReadStringList(iprot);
                    else if (field.ID == 4 && field.Type == TType.String)
                        ExtraInfo = iprot.ReadString();
                    else
                        return false;
                    return true;
                });
            }

            public void Write(TProtocol oprot)
            {
                WriteFields(oprot, "GetConnectionConfig_args", () =>
                {
                    // A null name is omitted, and the reading side then leaves TypeName null.
                    if (TypeName != null)
                    {
                        oprot.WriteFieldBegin(new TField("typeName", TType.String, 1));
                        oprot.WriteString(TypeName);
                        oprot.WriteFieldEnd();
                    }
                    oprot.WriteFieldBegin(new TField("processId", TType.I32, 2));
                    oprot.WriteI32(ProcessId);
                    oprot.WriteFieldEnd();
                    if (FunctionList != null)
                    {
                        oprot.WriteFieldBegin(new TField("functionList", TType.List, 3));
                        WriteStringList(oprot, FunctionList);
                        oprot.WriteFieldEnd();
                    }
                    if (ExtraInfo != null)
                    {
                        oprot.WriteFieldBegin(new TField("extraInfo", TType.String, 4));
                        oprot.WriteString(ExtraInfo);
                        oprot.WriteFieldEnd();
                    }
                });
            }
        }

        /// <summary>
        /// Field ids 1 to 6 follow the parameter order of GetMulticastConnectionConfig.
        /// </summary>
        public class GetMulticastConnectionConfig_args : TBase
        {
            public string MainConnectionAddress { get; set; }

            public string TypeName { get; set; }

            public bool IsClient { get; set; }

            public int ProcessId { get; set; }

            public List<string> FunctionList { get; set; }

            public string ExtraInfo { get; set; }

            public void Read(TProtocol iprot)
            {
                ReadFields(iprot, field =>
                {
                    if (field.ID == 1 && field.Type == TType.String)
                        MainConnectionAddress = iprot.ReadString();
                    else if (field.ID == 2 && field.Type == TType.String)
                        TypeName = iprot.ReadString();
                    else if (field.ID == 3 && field.Type == TType.Bool)
                        IsClient = iprot.ReadBool();
                    else if (field.ID == 4 && field.Type == TType.I32)
                        ProcessId = iprot.ReadI32();
                    else if (field.ID == 5 && field.Type == TType.List)
                        FunctionList = ReadStringList(iprot);
                    else if (field.ID == 6 && field.Type == TType.String)
                        ExtraInfo = iprot.ReadString();
                    else
                        return false;
                    return true;
                });
            }

            public void Write(TProtocol oprot)
            {
                WriteFields(oprot, "GetMulticastConnectionConfig_args", () =>
                {
                    if (MainConnectionAddress != null)
                    {
                        oprot.WriteFieldBegin(new TField("mainConnectionAddress", TType.String, 1));
                        oprot.WriteString(MainConnectionAddress);
                        oprot.WriteFieldEnd();
                    }
                    if (TypeName != null)
                    {
                        oprot.WriteFieldBegin(new TField("typeName", TType.String, 2));
                        oprot.WriteString(TypeName);
                        oprot.WriteFieldEnd();
                    }
                    // IsClient and ProcessId are value types, so they are always written; an
                    // absent field reads back as false or 0.
                    oprot.WriteFieldBegin(new TField("isClient", TType.Bool, 3));
                    oprot.WriteBool(IsClient);
                    oprot.WriteFieldEnd();
                    oprot.WriteFieldBegin(new TField("processId", TType.I32, 4));
                    oprot.WriteI32(ProcessId);
                    oprot.WriteFieldEnd();
                    if (FunctionList != null)
                    {
                        oprot.WriteFieldBegin(new TField("functionList", TType.List, 5));
                        WriteStringList(oprot, FunctionList);
                        oprot.WriteFieldEnd();
                    }
                    if (ExtraInfo != null)
                    {
                        oprot.WriteFieldBegin(new TField("extraInfo", TType.String, 6));
                        oprot.WriteString(ExtraInfo);
                        oprot.WriteFieldEnd();
                    }
                });
            }
        }

        /// <summary>
        /// The result of both config calls; a null Success is sent as no field and read back as
        /// null, which is how the hub says it has no config to give.
        /// </summary>
        public class ConfigResult : TBase
        {
            public ConnectionConfig Success { get; set; }

            public void Read(TProtocol iprot)
            {
                ReadFields(iprot, field =>
                {
                    // Field 0 is the result slot. A field with any other id or type is skipped,
                    // which leaves Success null.
                    if (field.ID != 0 || field.Type != TType.Struct)
                        return false;
                    // A new ConnectionConfig reads its own nested struct from the stream.
                    Success = new ConnectionConfig();
                    Success.Read(iprot);
                    return true;
                });
            }

            public void Write(TProtocol oprot)
            {
                WriteFields(oprot, "ConfigResult", () =>
                {
                    if (Success != null)
                    {
                        oprot.WriteFieldBegin(new TField("success", TType.Struct, 0));
                        Success.Write(oprot);
                        oprot.WriteFieldEnd();
                    }
                });
            }
        }

        public class FunctionListResult : TBase
        {
            public List<string> Success { get; set; }

            public void Read(TProtocol iprot)
            {
                ReadFields(iprot, field =>
                {
                    if (field.ID != 0 || field.Type != TType.List)
                        return false;
                    // A success list present but empty reads as an empty list, not null.
                    Success = ReadStringList(iprot);
                    return true;
                });
            }

            public void Write(TProtocol oprot)
            {
                WriteFields(oprot, "FunctionListResult", () =>
                {
                    if (Success != null)
                    {
                        oprot.WriteFieldBegin(new TField("success", TType.List, 0));
                        WriteStringList(oprot, Success);
                        oprot.WriteFieldEnd();
                    }
                });
            }
        }

        /// <summary>
        /// The arguments and result of the calls that carry none: validate_ping's, and
        /// validate_function_list's arguments.
        /// </summary>
        public class EmptyStruct : TBase
        {
            public void Read(TProtocol iprot)
            {
                // The field reader always returns false, so every field in the struct is skipped.
                ReadFields(iprot, field => false);
            }

            public void Write(TProtocol oprot)
            {
                // Writes only the struct header, the stop marker and the struct end.
                WriteFields(oprot, "EmptyStruct", () => { });
            }
        }
    }
}
