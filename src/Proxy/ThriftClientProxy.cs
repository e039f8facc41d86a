/*
 * Keeps a client-side connection usable and checks that the server offers a method before it is
 * called. Ensure opens the transport if needed, then fetches the server's function list once
 * through the client's non-public validate_function_list method, then looks up the name.
 * Connection state is tracked between calls, so any open or close of the transport clears the
 * cached list and forces a new query. Failures close the transport. The Ensure helpers report
 * failures as false, while Ensure logs and rethrows whatever escapes them.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using Thrift.Protocol;
using Thrift.Transport;
using UnityEngine;

namespace Thrift.Proxy
{
	public class ThriftClientProxy
	{
		private readonly ClientProxy _instance;
		private readonly TTransport _transport;
		private readonly string _address;
		private readonly MethodInfo _function_list_query_function;
		private readonly System.Object[] _emptyArgs;

		/// <summary>
		/// Transport state seen by the previous EnsureTransportIsOpen; any change from it triggers
		/// a list reset.
		/// </summary>
		private bool _is_open_last_time;
		private ClientProxyFuncList _remote_function_list;

		private bool is_heart_beat(string _methodName)
		{
			return (_methodName.Equals("validate_ping"));
		}

		public ThriftClientProxy(ClientProxy instance, TProtocol protocol, string address, ClientProxyFuncList remote_function_list)
		{
			_transport = protocol.Transport;
			_address = address;
			_remote_function_list = remote_function_list;
			// Any list carried in, for example through serialization, is discarded so it is
			// queried fresh.
			_remote_function_list.Reset();
			_is_open_last_time = false;

			// Looked up by name on the concrete client type; if it is absent, the query fails
			// inside EnsureRemoteFunctionList and Ensure returns false.
			_function_list_query_function = instance.GetType().GetMethod("validate_function_list", BindingFlags.Instance | BindingFlags.NonPublic);
			_emptyArgs = new System.Object[0];
			_instance = instance;
		}

		public bool Ensure(string methodName)
		{
			try
			{
				if (EnsureTransportIsOpen()
					&& EnsureRemoteFunctionList())
				{
					// Names are stored with a Try prefix, except the two internal ones, so
					// methodName must use that form: a server reporting Login makes TryLogin pass
					// here.
					if (_remote_function_list.Contains(methodName))
					{
						return true;
					}
					else
					{
						UnityEngine.Debug.LogError("Server does not implement this function: " + methodName);
						return false;
					}
				}
				return false;
			}
			catch (TargetInvocationException e)
			{
				CloseConnection();
				if (e.InnerException != null)
				{
					if (e.InnerException is TTransportException)
					{
						throw e;
					}
					else
					{
						if (is_heart_beat(methodName))
						{
							UnityEngine.Debug.LogError("Heart Beat Failed at [" + _address + "] with error: " + e.InnerException.Message);
						}
						else
						{
							UnityEngine.Debug.LogException(e.InnerException);
						}
						throw e.InnerException;
					}
				}
				else
				{
					if (is_heart_beat(methodName))
					{
						UnityEngine.Debug.LogError("Heart Beat Failed at [" + _address + "] with error: " + e.Message);
					}
					else
					{
						UnityEngine.Debug.LogException(e);
					}
					throw e;
				}
			}
			catch (System.Exception uncaught)
			{
				CloseConnection();
				// Heartbeat failures get a one-line error with the address instead of a full
				// exception log.
				if (is_heart_beat(methodName))
				{
					UnityEngine.Debug.LogError("Heart Beat Failed at [" + _address + "] with error: " + uncaught.Message);
				}
				else
				{
					UnityEngine.Debug.LogException(uncaught);
				}
				throw uncaught;
			}
		}

		~ThriftClientProxy()
		{
			CloseConnection();
		}

		private void CloseConnection()
		{
			try
			{
				// Returns quietly when already closed, so repeated closes, including from the
				// finalizer, log nothing.
				if (!_transport.IsOpen)
				{
					return;
				}
				_transport.Close();

				UnityEngine.Debug.Log("Thrift Client Disconnected at [" + _address + "]");
			}
			catch (System.Exception e)
			{
				UnityEngine.Debug.LogException(e);
			}
		}

		private bool EnsureTransportIsOpen()
		{
			try
			{
				if (null == _instance)
				{
					throw new Exception("Internal Exception! Proxy instance is null.");
				}

				if (_transport.IsOpen)
				{
					// The transport was opened since the last check, possibly elsewhere, so the
					// cached list may belong to another session.
					if (!_is_open_last_time)
					{
						_remote_function_list.Reset();
						_is_open_last_time = true;
					}
					return true;
				}
				else
				{
					// The connection dropped since the last check, so the list is reset before
					// reopening.
					if (_is_open_last_time)
					{
						_remote_function_list.Reset();
						_is_open_last_time = false;
					}
					_transport.Open();
					_is_open_last_time = true;

					UnityEngine.Debug.Log("Thrift Client Connected at [" + _address + "]");
					return true;
				}
			}
			catch (TTransportException)
			{
				CloseConnection();
				return false;
			}
			catch (System.Net.Sockets.SocketException)
			{
				CloseConnection();
				return false;
			}
			catch (System.Exception uncaught)
			{
				CloseConnection();
				UnityEngine.Debug.LogException(uncaught);
				return false;
			}
		}

		private bool EnsureRemoteFunctionList()
		{
			try
			{
				// Queries once per connection. An empty reply adds nothing and leaves Initialized
				// false, so the query runs again on the next call.
				if (!_remote_function_list.Initialized)
				{
					List<string> _function_list =
						_function_list_query_function.Invoke(_instance, _emptyArgs)
						as List<string>;

					string _list_str = "";
					foreach (string FuncName in _function_list)
					{
						_list_str += FuncName;
						_list_str += ", ";
						//内部函数（包括心跳函数）名要和业务函数名区分开，防止内部函数覆盖业务函数名
						//服务器故意不处理
						if (FuncName.Equals("validate_ping") || FuncName.Equals("validate_function_list"))
                        {
							_remote_function_list.AddFunc(FuncName);
						}
                        else
                        {
							_remote_function_list.AddFunc("Try"+FuncName);
						}
						
					}

					UnityEngine.Debug.Log("Server side function of [" + _address + "] is " + _list_str);
				}
				return true;
			}
			catch (TargetInvocationException e)
			{
				if (e.InnerException is TTransportException)
				{
					_remote_function_list.Reset();
					CloseConnection();
					return false;
				}
				else if (e.InnerException is TApplicationException)
				{
					TApplicationException apper = e.InnerException as TApplicationException;
					_remote_function_list.Reset();
					// InternalError application exceptions are not logged, while every other type
					// is. All failure paths reset the list and close the transport, so the next
					// Ensure reconnects and queries again.
					if (apper.Type != TApplicationException.ExceptionType.InternalError)
					{
						UnityEngine.Debug.LogException(apper);
					}
					CloseConnection();
					return false;
				}
				else
				{
					_remote_function_list.Reset();
					CloseConnection();
					UnityEngine.Debug.LogError("Hit an unexpected exception of type "
						+ e.InnerException.GetType());
					UnityEngine.Debug.LogException(e);
					return false;
				}
			}
			catch (TTransportException)
			{
				_remote_function_list.Reset();
				CloseConnection();
				return false;
			}
			catch (TApplicationException apper)
			{
				_remote_function_list.Reset();
				if (apper.Type != TApplicationException.ExceptionType.InternalError)
				{
					UnityEngine.Debug.LogException(apper);
				}
				CloseConnection();
				return false;
			}
			catch (System.Exception uncaught)
			{
				_remote_function_list.Reset();
				CloseConnection();
				UnityEngine.Debug.LogError("Hit an unexpected exception of type "
					+ uncaught.GetType());
				UnityEngine.Debug.LogException(uncaught);
				return false;
			}
		}
	}
}
