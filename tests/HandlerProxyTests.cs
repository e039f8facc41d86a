/*
 * Checks how ThriftHandlerProxy carries calls into a HandlerProxy according to their kind. Calls
 * with results run on the thread that runs frames, and their caller receives an equal but separate
 * object. validate_ping returns at once without running the handler method, and
 * validate_function_list runs on the calling thread without frames. One-way calls are queued and
 * only run on frames. The queue is bounded unless a message is marked important. The constructor
 * gives each test its own handler and proxy, and Dispose quits the engine afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Thrift.Configuration;
using Thrift.Proxy;
using Thrift.Transport;
using Xunit;

namespace UnityThrift.Tests
{
	public class HandlerProxyTests : EngineTest
	{
		/// <summary>
		/// Stands for a generated client whose only call, Notice, is one-way.
		/// </summary>
		private class NoticeClient
		{
			protected void send_Notice(int number)
			{
			}
		}

		private class NoticeHandler : HandlerProxy
		{
			public readonly List<int> notices = new List<int>();
			/// <summary>
			/// Returned by GetConnectionConfig, so tests can check that callers get a copy rather
			/// than this instance.
			/// </summary>
			public readonly ConnectionConfig stored = new ConnectionConfig("kept", TransportType.Socket, ProtocolType.Binary, ServerType.Simple, ServerPriority.Low, 1, 2);
			public Thread lastThread;
			public int pings;

			public void Notice(int number)
			{
				notices.Add(number);
			}

			public ConnectionConfig GetConnectionConfig()
			{
				lastThread = Thread.CurrentThread;
				return stored;
			}

			public int Fail()
			{
				// Lets a test see where a handler's exception is raised.
				throw new System.InvalidOperationException("refused");
			}

			public void validate_ping()
			{
				pings++;
			}

			/// <summary>
			/// Protected, but still reachable through Invoke by name.
			/// </summary>
			protected List<string> validate_function_list()
			{
				lastThread = Thread.CurrentThread;
				return new List<string> { "Notice", "GetConnectionConfig" };
			}
		}

		private readonly NoticeHandler handler = new NoticeHandler();

		public HandlerProxyTests()
		{
			// The proxy is given NoticeClient as the client type. Its send_Notice with no reply
			// method makes Notice one-way.
			handler.SetProxy(new ThriftHandlerProxy(handler, typeof(NoticeClient), ServerPriority.Highest));
		}

		/// <summary>
		/// The test thread runs no frames while waiting, so true means the call finished within two
		/// seconds without main-thread work.
		/// </summary>
		private static bool ReturnsWithoutFrames(ThreadStart call)
		{
			var worker = new Thread(call);
			worker.Start();
			return worker.Join(2000);
		}

		[Fact]
		public void CallsReachTheMainThreadByTheirKind()
		{
			var onMainThread = (ConnectionConfig)handler.Invoke("GetConnectionConfig", new object[0]);
			Assert.Same(Thread.CurrentThread, handler.lastThread);
			// The caller gets a different object with the same field values as stored.
			Assert.NotSame(handler.stored, onMainThread);
			Assert.Equal(handler.stored.ToString(), onMainThread.ToString());

			handler.lastThread = null;
			// Even when the call comes from a worker, the handler runs on the test thread, which
			// runs frames in CallOnWorker.
			var fromWorker = CallOnWorker(() => handler.Invoke("GetConnectionConfig", new object[0]));
			Assert.Same(Thread.CurrentThread, handler.lastThread);
			Assert.Equal(handler.stored.ToString(), fromWorker.ToString());

			// Starting from 1 makes the null result meaningful. pings staying 0 shows that
			// validate_ping's body never ran.
			object ping = 1;
			Assert.True(ReturnsWithoutFrames(() => ping = handler.Invoke("validate_ping", new object[0])));
			Assert.Null(ping);
			Assert.Equal(0, handler.pings);

			object functions = null;
			Assert.True(ReturnsWithoutFrames(() => functions = handler.Invoke("validate_function_list", new object[0])));
			Assert.Equal(new List<string> { "Notice", "GetConnectionConfig" }, functions);
			// This method ran on the worker thread, not the test thread.
			Assert.NotSame(Thread.CurrentThread, handler.lastThread);
		}

		[Fact]
		public void AFailingCallThrowsAtItsCallerOnce()
		{
			// CallOnWorker wraps the worker's exception; the inner one is the handler's own. The
			// next call still succeeds, so a failure does not stick to the proxy.
			var failed = Assert.Throws<System.AggregateException>(() => CallOnWorker(() => handler.Invoke("Fail", new object[0])));
			Assert.IsType<System.InvalidOperationException>(failed.InnerException);
			Assert.Equal(handler.stored.ToString(), CallOnWorker(() => handler.Invoke("GetConnectionConfig", new object[0])).ToString());
		}

		[Fact]
		public void FirstCallsFromThreadsAtOnceAreAllTaken()
		{
			// Each round uses a new handler whose proxy has not been called yet. The barrier
			// releases four threads together, so their first Invoke calls overlap. Fifty rounds
			// make a collision likely.
			for (int round = 0; round < 50; round++)
			{
				var fresh = new NoticeHandler();
				fresh.SetProxy(new ThriftHandlerProxy(fresh, typeof(NoticeClient), ServerPriority.Highest));
				var start = new Barrier(4);
				int failures = 0;
				var callers = Enumerable.Range(0, 4).Select(i => new Thread(() =>
				{
					start.SignalAndWait();
					try
					{
						fresh.Invoke("Notice", new object[] { i });
					}
					catch (System.ArgumentException)
					{
						Interlocked.Increment(ref failures);
					}
				})).ToList();
				callers.ForEach(caller => caller.Start());
				Assert.All(callers, caller => Assert.True(caller.Join(2000)));
				Assert.Equal(0, failures);
			}
		}

		[Fact]
		public void OnewayQueueDropsTheOldestUnlessImportant()
		{
			// Fifteen notices are queued before any frame runs, so none have been delivered yet.
			for (int i = 0; i < 15; i++)
				handler.Invoke("Notice", new object[] { i });
			Assert.Empty(handler.notices);
			RunFramesUntil(() => handler.notices.Count > 0);
			// Only the newest ten survive: 0 to 4 were dropped, and 5 to 14 arrive in order.
			Assert.Equal(Enumerable.Range(5, 10), handler.notices);

			handler.notices.Clear();
			// Once Notice is marked important, nothing is dropped and all fifteen arrive, 0 to 14.
			handler.MarkOnewayMessageAsImportant("Notice");
			for (int i = 0; i < 15; i++)
				handler.Invoke("Notice", new object[] { i });
			RunFramesUntil(() => handler.notices.Count > 0);
			Assert.Equal(Enumerable.Range(0, 15), handler.notices);
		}

		[Fact]
		public void DestroyedProxyInterruptsAWaitingCaller()
		{
			TTransportException interrupted = null;
			var worker = new Thread(() =>
			{
				try
				{
					handler.Invoke("GetConnectionConfig", new object[0]);
				}
				catch (TTransportException ex)
				{
					interrupted = ex;
				}
			});
			worker.Start();
			// The worker blocks waiting for a frame, which never comes because the test thread
			// runs none.
			Thread.Sleep(200);

			// Quitting destroys the proxy, which wakes the waiting worker with an Interrupted
			// transport exception.
			UnityEngine.Engine.Quit();

			Assert.True(worker.Join(2000));
			Assert.Equal(TTransportException.ExceptionType.Interrupted, interrupted.Type);
			// After that, new calls fail at once instead of waiting.
			Assert.Throws<TTransportException>(() => handler.Invoke("GetConnectionConfig", new object[0]));
		}
	}
}
