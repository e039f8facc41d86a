/*
 * Main-thread side of a handler proxy. The scheduler calls Serve at the chosen priority, and Serve
 * answers one pending two-way call and then runs every queued one-way call. Callers on other
 * threads meet it through two locks: messageLock guards the single input/output slot and carries
 * Monitor wait and pulse, and onewaymessageLock guards the per-method queues. DirectCall does the
 * reflective call on every path.
 */
using System.Collections.Generic;
using System.Threading;
using Thrift.Extension;
using Thrift.Unity;
using Thrift.Configuration;
using UnityEngine;
using Thrift.Protocol;
using Thrift.Transport;

namespace Thrift.Proxy
{
	public class UnityHandlerProxyBehaviour : MonoBehaviour
	{
		private HandlerProxy _instance;
		private bool initialized;

		public object messageLock = new object();
		public CallMsg inputMessage;
		/// <summary>
		/// Set only by Serve; a null value is what the waiting caller loops on.
		/// </summary>
		public OutMsg outputMessage;

		public object onewaymessageLock = new object();
		public Dictionary<string, System.Collections.Generic.Queue<CallMsg>> onewayMessages;

		[HideInInspector] public ServerPriority priority;
		/// <summary>
		/// Once true, the next Serve destroys this GameObject and waiting callers give up.
		/// </summary>
		[HideInInspector] public bool stop;

		public void Initialize(HandlerProxy instance, ServerPriority _priority = ServerPriority.Normal)
		{
			_instance = instance;
			priority = _priority;
			UnityServerScheduler.Register(priority, Serve);
			initialized = true;
		}
		public class OutMsg
		{
			public System.Object obj;
			public System.Exception error;
		}
		public OutMsg DirectCall(CallMsg inMsg)
		{
			System.Type class_type = ReflectionCache.GetTypeFromInstance(_instance);
			System.Reflection.MethodInfo method =
				ReflectionCache.GetMethodByName(class_type, inMsg.methodName,
					System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
			try
			{
				System.Object out_obj = method.Invoke(_instance, inMsg.args);
				System.Type return_type = method.ReturnType;
				// Thrift struct results are copied by a binary serialize and deserialize round
				// trip, so the caller gets an object not shared with the handler.
				if (return_type != typeof(void) &&
						typeof(Thrift.Protocol.TBase).IsAssignableFrom(return_type))
				{//需要返回安全数据，消除线程间引用
					byte[] actualOutStream =
						TMemoryBuffer.Serialize<TBinaryProtocol>(
							(Thrift.Protocol.TAbstractBase)out_obj);
					System.Object obj =
						TMemoryBuffer.DeSerialize<TBinaryProtocol>(actualOutStream, return_type);

					return new OutMsg() { obj = obj };
				}
				else
				{//不需要返回安全数据
					return new OutMsg() { obj = out_obj };
				}
			}
			catch (System.Exception e)
			{
				UnityEngine.Debug.LogException(e);
				// The handler's own exception is rethrown in place of the reflection wrapper.
				if (e is System.Reflection.TargetInvocationException
					&& e.InnerException != null)
				{
					throw e.InnerException;
				}
				else
				{
					throw e;
				}
			}
		}

		private void Serve()
		{
			if (stop)
			{
				// Unity defers Destroy to the end of the frame, so this tick still serves.
				UnityEngine.Object.Destroy(gameObject);
			}

			if (initialized)
			{
				lock (messageLock)
				{
					if (null != inputMessage)
					{
						// DirectCall always returns a new OutMsg, even for void methods, so the
						// waiter's non-null check is met. A failed call hands its exception to the
						// waiter, which throws it, and is not tried again.
						try
						{
							outputMessage = DirectCall(inputMessage);
						}
						catch (System.Exception e)
						{
							outputMessage = new OutMsg() { error = e };
						}
						inputMessage = null;

						Monitor.Pulse(messageLock);
					}
				}

				lock (onewaymessageLock)
				{
					if (null != onewayMessages)
					{
						foreach (System.Collections.Generic.Queue<CallMsg> queue in onewayMessages.Values)
						{
							while (queue.Count > 0)
							{
								CallMsg message = queue.Dequeue();
								DirectCall(message);
							}
						}
						// Drained queues are removed together, so a queue found by Invoke is never
						// empty.
						onewayMessages.Clear();
					}
				}
			}
		}

		private void OnDestroy()
		{
			stop = true;
			UnityServerScheduler.Unregister(priority, Serve);

			// Wakes a caller blocked in Invoke so it sees stop and throws instead of waiting
			// forever.
			if (null != inputMessage)
			{
				lock (messageLock)
				{
					Monitor.Pulse(messageLock);
				}
			}
		}
	}
}
