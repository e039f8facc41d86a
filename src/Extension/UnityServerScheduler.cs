/*
 * Fires registered callbacks at five priority rates from one shared repeating tick. The first
 * Register lazily builds a single GameObject carrying this component and starts the tick. Each
 * tick advances a counter and raises the priority events whose divisor it hits. Destroying the
 * object cancels the tick and clears the instance, so its registrations go with it and the next
 * Register builds a fresh scheduler.
 */
using System;
using Thrift.Unity;
using UnityEngine;
using Thrift.Configuration;

namespace Thrift.Extension
{
	public class UnityServerScheduler : MonoBehaviour
	{
		/// <summary>
		/// Null until the first Register, and null again after OnDestroy.
		/// </summary>
		private static UnityServerScheduler m_Instance;
		/// <summary>
		/// Cycles through 0..359. 360 is a multiple of every divisor in OnServe, so each rate stays
		/// even across the wrap.
		/// </summary>
		private uint currentTimer = 0;

		private static void CreateInstance()
		{
			if (m_Instance == null)
			{
				var server = new GameObject("UnityServerScheduler");

				// Parented under the shared group when one exists; otherwise it is kept alive
				// across scene loads.
				if (UnityThriftBase.GroupTransform != null)
				{
					server.transform.SetParent(UnityThriftBase.GroupTransform);
				}
				else
				{
					DontDestroyOnLoad(server);
				}
				m_Instance = server.AddComponent<UnityServerScheduler>();
				m_Instance.Initialize();
			}
		}

		public delegate void ScheduledServe();
		event ScheduledServe OnServeHighest;
		event ScheduledServe OnServeHigh;
		event ScheduledServe OnServeNormal;
		event ScheduledServe OnServeLow;
		event ScheduledServe OnServeLowest;

		public static void Register(ServerPriority priority, ScheduledServe scheduledCall)
		{
			if (m_Instance == null)
			{
				CreateInstance();
			}
			
			if (m_Instance != null)
			{
				if (priority == ServerPriority.Highest)
				{
					m_Instance.OnServeHighest += scheduledCall;
				}
				else if (priority == ServerPriority.High)
				{
					m_Instance.OnServeHigh += scheduledCall;
				}
				else if (priority == ServerPriority.Normal)
				{
					m_Instance.OnServeNormal += scheduledCall;
				}
				else if (priority == ServerPriority.Low)
				{
					m_Instance.OnServeLow += scheduledCall;
				}
				else if (priority == ServerPriority.Lowest)
				{
					m_Instance.OnServeLowest += scheduledCall;
				}
				else
				{
					// A priority value outside the five handled ones throws.
					throw new System.InvalidOperationException();
				}
			}
		}

		public static void Unregister(ServerPriority priority, ScheduledServe scheduledCall)
		{
			// Never creates the scheduler; with none alive there is nothing to remove.
			if (m_Instance != null)
			{
				if (priority == ServerPriority.Highest)
				{
					m_Instance.OnServeHighest -= scheduledCall;
				}
				else if (priority == ServerPriority.High)
				{
					m_Instance.OnServeHigh -= scheduledCall;
				}
				else if (priority == ServerPriority.Normal)
				{
					m_Instance.OnServeNormal -= scheduledCall;
				}
				else if (priority == ServerPriority.Low)
				{
					m_Instance.OnServeLow -= scheduledCall;
				}
				else if (priority == ServerPriority.Lowest)
				{
					m_Instance.OnServeLowest -= scheduledCall;
				}
				else
				{
					throw new System.InvalidOperationException();
				}
			}
		}
		
		private void Initialize()
		{
			InvokeProtector.InvokeRepeating(OnServe, 0, 1f/360f);
		}

		private void OnServe()
		{
			// Example: at tick 12, which is divisible by 3, 4, 6 and 12, Highest, High, Normal and
			// Low fire; at tick 36 all five fire. Over one 360-tick cycle Highest fires 120 times
			// and Lowest fires 10.
			currentTimer = (currentTimer + 1) % 360;
			if (currentTimer % 3u  == 0) OnServeHighest?.Invoke();
			if (currentTimer % 4u  == 0) OnServeHigh?.Invoke();
			if (currentTimer % 6u  == 0) OnServeNormal?.Invoke();
			if (currentTimer % 12u == 0) OnServeLow?.Invoke();
			if (currentTimer % 36u == 0) OnServeLowest?.Invoke();
		}
		
		private void OnDestroy()
		{
			InvokeProtector.CancelInvokeRepeating(OnServe);
			m_Instance = null;
		}
	}
}
