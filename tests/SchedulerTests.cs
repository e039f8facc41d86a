/*
 * Checks UnityServerScheduler and InvokeProtector on the engine's frames. Each priority is served
 * at its own rate, and higher priorities come first within a frame. Unregistering stops the
 * serves, and an undefined priority is rejected. InvokeProtector keeps repeating other methods
 * after one of them throws, holds a delayed method back, and stops a cancelled one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Thrift.Configuration;
using Thrift.Extension;
using UnityEngine;
using Xunit;

namespace UnityThrift.Tests
{
	public class SchedulerTests : EngineTest
	{
		[Fact]
		public void PrioritiesAreServedAtTheirRatesHigherFirst()
		{
			var served = new List<ServerPriority>();
			var serves = new Dictionary<ServerPriority, UnityServerScheduler.ScheduledServe>();
			foreach (ServerPriority priority in Enum.GetValues(typeof(ServerPriority)))
			{
				var p = priority;
				serves[p] = () => served.Add(p);
				UnityServerScheduler.Register(p, serves[p]);
			}

			// Frames run until Lowest has been served ten times, with a ten-second limit.
			Assert.True(RunFramesUntil(() => served.Count(p => p == ServerPriority.Lowest) == 10, 10000));

			// Against Lowest's 10, the counts 120, 90, 60 and 30 give rates of 12, 9, 6 and 3
			// times Lowest.
			Assert.Equal(120, served.Count(p => p == ServerPriority.Highest));
			Assert.Equal(90, served.Count(p => p == ServerPriority.High));
			Assert.Equal(60, served.Count(p => p == ServerPriority.Normal));
			Assert.Equal(30, served.Count(p => p == ServerPriority.Low));
			// In the frame that served Lowest, all five ran, from Highest down to Lowest.
			Assert.Equal(new[] { ServerPriority.Highest, ServerPriority.High, ServerPriority.Normal, ServerPriority.Low, ServerPriority.Lowest },
				served.Skip(served.Count - 5).ToArray());

			foreach (var serve in serves)
				UnityServerScheduler.Unregister(serve.Key, serve.Value);
			served.Clear();
			for (int i = 0; i < 50; i++)
				Engine.RunFrame();
			Assert.Empty(served);
			// The value 7 is outside the enum, so Register throws.
			Assert.Throws<InvalidOperationException>(() => UnityServerScheduler.Register((ServerPriority)7, () => { }));
		}

		[Fact]
		public void InvokeProtectorKeepsRunningPastAFailingMethod()
		{
			int runs = 0;
			bool delayedRan = false;
			Action failing = () => { throw new InvalidOperationException("failing method"); };
			Action counting = () => runs++;

			string errors = CaptureError(() =>
			{
				// The failing method is repeated along with the counting one; its exception goes
				// to standard error without stopping the others.
				InvokeProtector.InvokeRepeating(failing, 0, 0);
				InvokeProtector.InvokeRepeating(counting, 0, 0);
				// A delay of 60 keeps this method from running during the frames the test runs.
				InvokeProtector.InvokeRepeating(() => delayedRan = true, 60, 0);
				RunFramesUntil(() => runs >= 3);
			});

			Assert.True(runs >= 3);
			Assert.False(delayedRan);
			Assert.Contains("failing method", errors);
			// After cancelling, one more frame leaves runs unchanged.
			InvokeProtector.CancelInvokeRepeating(counting);
			int before = runs;
			Engine.RunFrame();
			Assert.Equal(before, runs);
		}
	}
}
