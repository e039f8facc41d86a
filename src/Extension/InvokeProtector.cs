using System;
using System.Collections.Generic;
using System.Diagnostics;
using Thrift.Unity;
using UnityEngine;

namespace Thrift.Extension
{
	/// <summary>
	/// Runs registered methods repeatedly on the main thread from its Update, so that an exception
	/// from one is logged and the others still run. It is created on the first InvokeRepeating.
	/// </summary>
	public class InvokeProtector : MonoBehaviour
	{
		private static InvokeProtector m_Instance;

		private class RepeatingCall
		{
			public Action method;
			public long nextTime;
			public long repeatRateInTicks;
		}

		private readonly List<RepeatingCall> repeatingCalls = new List<RepeatingCall>();

		/// <summary>
		/// method runs first after startTime seconds, then at most once every repeatRate seconds.
		/// </summary>
		public static void InvokeRepeating(Action method, float startTime, float repeatRate)
		{
			if (m_Instance == null)
			{
				var protector = new GameObject("InvokeProtector");
				if (UnityThriftBase.GroupTransform != null)
				{
					protector.transform.SetParent(UnityThriftBase.GroupTransform);
				}
				else
				{
					DontDestroyOnLoad(protector);
				}
				m_Instance = protector.AddComponent<InvokeProtector>();
			}

			lock (m_Instance.repeatingCalls)
			{
				m_Instance.repeatingCalls.Add(new RepeatingCall
				{
					method = method,
					nextTime = Stopwatch.GetTimestamp() + (long)(startTime * Stopwatch.Frequency),
					repeatRateInTicks = (long)(repeatRate * Stopwatch.Frequency)
				});
			}
		}

		public static void CancelInvokeRepeating(Action method)
		{
			if (m_Instance != null)
			{
				lock (m_Instance.repeatingCalls)
				{
					m_Instance.repeatingCalls.RemoveAll(call => call.method == method);
				}
			}
		}

		private void Update()
		{
			List<RepeatingCall> calls;
			lock (repeatingCalls)
			{
				calls = new List<RepeatingCall>(repeatingCalls);
			}

			foreach (var call in calls)
			{
				long now = Stopwatch.GetTimestamp();
				if (now < call.nextTime)
					continue;

				call.nextTime = now + call.repeatRateInTicks;
				try
				{
					call.method();
				}
				catch (Exception ex)
				{
					UnityEngine.Debug.LogException(ex);
				}
			}
		}
	}
}
