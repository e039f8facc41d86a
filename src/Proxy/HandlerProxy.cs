/*
 * Routes incoming service calls, which arrive on transport threads, to a handler that must run on
 * the Unity main thread. HandlerProxy is the handler base and forwards Invoke to its
 * ThriftHandlerProxy. That proxy is built on the main thread and creates a GameObject whose
 * UnityHandlerProxyBehaviour is served by the scheduler. Heartbeats return at once, function-list
 * queries run on the calling thread, and one-way calls are queued per method. Two-way calls from
 * other threads are handed over one at a time and wait for the result.
 */
using System;
using System.Reflection;
using System.Threading;
using Thrift;
using Thrift.Unity;
using Thrift.Extension;
using UnityEngine;
using Thrift.Configuration;
using System.Collections.Generic;

namespace Thrift.Proxy
{
	public abstract class HandlerProxy
	{
		protected ThriftHandlerProxy handlerProxy;
		/// <summary>
		/// Per-method cap on queued one-way calls, after which the oldest is dropped; names in
		/// importantMsgList are exempt.
		/// </summary>
		public int MaxOnewayMsgQueueAllowed { get; set; } = 10;
		public List<string> importantMsgList = new List<string>();

		public void SetProxy(ThriftHandlerProxy _proxy)
		{
			handlerProxy = _proxy;
		}

		/** 把某个oneway消息标记为重要消息，不会在途中被丢弃 **/
		public void MarkOnewayMessageAsImportant(string message_name)
		{
			if (null == importantMsgList)
			{
				importantMsgList = new List<string>();
			}
			if (!importantMsgList.Contains(message_name))
			{
				importantMsgList.Add(message_name);
			}
		}

		public object Invoke(string methodName, object[] args)
		{
			if (null != handlerProxy)
			{
				return handlerProxy.Invoke(methodName, args);
			}
			return null;
		}
	}

	public class CallMsg
	{
		public string methodName;
		public object[] args;
	}

	public class ThriftHandlerProxy
	{
		private readonly HandlerProxy _instance;
		private readonly UnityHandlerProxyBehaviour _behaviour;
		private readonly System.Threading.Thread _unity_main_thread;
		private readonly System.Type _clientType;
		private Dictionary<string, bool> _isOneWayCallDict;
		// Not multithreadLock: a two-way caller holds that while it waits for the main thread.
		private readonly object oneWayCallDictLock = new object();

		private object multithreadLock = new object();
		public ThriftHandlerProxy(object instance, System.Type clientType, ServerPriority serverPriority)
		{
			lock (multithreadLock)
			{
				// The constructing thread counts as the main thread: two-way calls from it run
				// directly, and Invoke refuses all calls once it has ended.
				_unity_main_thread = System.Threading.Thread.CurrentThread;
				_clientType = clientType;
				GameObject proxy = new GameObject("Proxy of [" + instance.GetType().Name + "]");
				if (UnityThriftBase.GroupTransform != null)
				{
					proxy.transform.SetParent(UnityThriftBase.GroupTransform);
				}
				else
				{
					UnityEngine.Object.DontDestroyOnLoad(proxy);
				}
				_behaviour = proxy.AddComponent<UnityHandlerProxyBehaviour>();
				_instance = instance as HandlerProxy;
				_behaviour.Initialize(_instance, serverPriority);
			}
		}

		private bool current_thread_unity()
		{
			return (System.Threading.Thread.CurrentThread == _unity_main_thread);
		}
		private bool unity_thread_running()
		{
			return (_unity_main_thread != null && _unity_main_thread.IsAlive);
		}
		/// <summary>
		/// A method is one-way when the client type has a non-public send_ method and no recv_
		/// method. The answer is cached per name; transport threads share the cache under its lock.
		/// </summary>
		private bool is_one_way_call(string _methodName)
		{
			lock (oneWayCallDictLock)
			{
				if (null == _isOneWayCallDict)
				{
					_isOneWayCallDict = new Dictionary<string, bool>();
				}

				if (_isOneWayCallDict.ContainsKey(_methodName))
				{
					return _isOneWayCallDict[_methodName];
				}
				System.Reflection.MethodInfo _sendMethod = _clientType.GetMethod("send_" + _methodName, BindingFlags.Instance | BindingFlags.NonPublic);
				System.Reflection.MethodInfo _recvMethod = _clientType.GetMethod("recv_" + _methodName, BindingFlags.Instance | BindingFlags.NonPublic);
				// Example: send_Foo found and recv_Foo missing gives true; both found gives false,
				// and the call is treated as two-way.
				bool _rtn = (_sendMethod != null) && (_recvMethod == null);
				_isOneWayCallDict.Add(_methodName, _rtn);
				return _rtn;
			}
		}

		private bool is_heart_beat(string _methodName)
		{
			return (_methodName.Equals("validate_ping"));
		}

		private bool is_function_query(string _methodName)
		{
			return (_methodName.Equals("validate_function_list"));
		}

		public object Invoke(string methodName, object[] args)
		{
			// Unity's overloaded null check also catches a behaviour whose GameObject has been
			// destroyed.
			if (_behaviour == null
				|| !unity_thread_running())
			{
				throw new Thrift.Transport.TTransportException(Thrift.Transport.TTransportException.ExceptionType.Interrupted);
			}

			CallMsg msg = new CallMsg();
			msg.methodName = methodName;
			msg.args = args;

			if (is_heart_beat(methodName))
			{// 心跳什么也不用做
				return null;
			}
			else if (is_function_query(methodName))
			{// 函数清单直接返回
				lock (multithreadLock)
				{
					// Runs the handler on the calling thread, not the main thread, one caller at a
					// time.
					return _behaviour.DirectCall(msg).obj;
				}
			}
			else if (is_one_way_call(methodName))
			{
				lock (multithreadLock)
				{
					lock (_behaviour.onewaymessageLock)
					{
						if (null == _behaviour.onewayMessages)
						{
							_behaviour.onewayMessages = new Dictionary<string, Queue<CallMsg>>();
						}

						// A name present here always has a non-empty queue, because Serve empties
						// and removes all queues together. Example with the default cap of 10:
						// with ten queued, the eleventh drops the oldest and the queue stays at
						// ten.
						if (_behaviour.onewayMessages.ContainsKey(methodName))
						{
							if (null != _instance.importantMsgList && _instance.importantMsgList.Contains(methodName))
							{//重要消息，不丢弃
								_behaviour.onewayMessages[methodName].Enqueue(msg);
							}
							else
							{//不重要的消息，如果队列超出要求，丢弃老消息
								if (_behaviour.onewayMessages[methodName].Count >= _instance.MaxOnewayMsgQueueAllowed)
								{
									_behaviour.onewayMessages[methodName].Dequeue();
								}
								_behaviour.onewayMessages[methodName].Enqueue(msg);
							}
						}
						else
						{
							System.Collections.Generic.Queue<CallMsg> queue = new System.Collections.Generic.Queue<CallMsg>();
							queue.Enqueue(msg);
							_behaviour.onewayMessages.Add(methodName, queue);
						}
					}
				}
				return null;
			}
			else
			{
				// Waiting here on the main thread would block the very Serve that must answer, so
				// main-thread calls run directly.
				if (current_thread_unity())
				{
					return _behaviour.DirectCall(msg).obj;
				}
				else
				{
					// Holding multithreadLock through the wait keeps the single inputMessage slot
					// to one caller at a time.
					lock (multithreadLock)
					{
						lock (_behaviour.messageLock)
						{
							_behaviour.outputMessage = null;
							_behaviour.inputMessage = msg;

							while (_behaviour.outputMessage == null
								&& !_behaviour.stop)
							{
								// Wait releases messageLock so Serve can take it, fill
								// outputMessage and pulse; the loop checks again after each wake.
								Monitor.Wait(_behaviour.messageLock);
							}
							// stop is set by OnDestroy or the finalizer; a caller woken by it gets
							// an interrupted transport error instead of a result.
							if (_behaviour.stop)
							{
								throw new Thrift.Transport.TTransportException(Thrift.Transport.TTransportException.ExceptionType.Interrupted);
							}
							else if (null != _behaviour.outputMessage.error)
							{
								throw _behaviour.outputMessage.error;
							}
							else
							{
								return _behaviour.outputMessage.obj;
							}
						}
					}
				}
			}
		}

		~ThriftHandlerProxy()
		{
			lock (multithreadLock)
			{
				// The behaviour's next Serve then destroys its GameObject.
				_behaviour.stop = true;
			}
		}
	}
}
