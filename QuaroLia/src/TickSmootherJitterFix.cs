/*
 * Turns server ticks into a smooth per-frame stream by returning the local simulation's predicted
 * tick and using received ticks only to correct it. PutTick queues ticks; GetTick drops queued
 * ticks older than local race time, advances the simulation, and once local time reaches the
 * oldest queued tick reconciles with that tick adjusted by part of the prediction error. Local
 * time trails the newest server time by half a second.
 */
using System.Collections.Generic;
using System.Linq;
using QuaroLia.Messages;
using UnityEngineNetStandard;

namespace QuaroLia
{
	public class TickSmootherJitterFix : ITickSmoother
	{
		public string DebugString {
			get
			{
				// m_highestSeq is 0 until a tick is reconciled, so these float divisions give NaN
				// or infinity instead of throwing.
				float filled = (float) m_totalFilled / (float) m_highestSeq;
				float predicted = (float) m_totalPredicted / (float) m_highestSeq;
				string debugString = "Smoothing: With Jitter Fix";

				debugString += $"\nJitter buffer: {m_jitterBufferLength}";
				debugString += $"\nPrediction: {m_predictions}/{MaxPredictionLength}";
				debugString += $"\nJitter: {filled:P}";
				debugString += $"\nGaps: {predicted:P}";
				return debugString;
			}
		}
		
		private LocalPredictionRace m_localSimulation;
		
		private List<RaceTickFast> m_realTicks = new List<RaceTickFast>();
		private float m_raceTime;
		private RaceTickFast[] m_oldTicksFast = new RaceTickFast[2];

		private int m_totalPredicted = 0;
		private int m_totalFilled = 0;
		private int m_totalReal = 0;
		
		private int m_jitterBufferLength = 0;
		private uint m_highestSeq = 0;
		private const float k_maxBufferDuration = 0.5f;

		private float m_latestServerTime;
		private bool m_raceStarted;

		public int MaxPredictionLength = 64;

		private int m_predictions = 0;
		
		public TickSmootherJitterFix(LocalPredictionRace simulation)
		{
			m_localSimulation = simulation;
		}
		
		public RaceTickFast GetTick(float dt)
		{
			// take out of order into account
			m_realTicks = m_realTicks.Where(t => t.RaceTime >= m_raceTime).OrderBy(t => t.Sequence).ToList();
			
			// Ticks stay queued until local race time passes them, so this counts ticks still
			// ahead of playback.
			m_jitterBufferLength = m_realTicks.Count;
			bool hasReceivedServerTick = m_jitterBufferLength > 0;

			// ignore predictions before the race starts
			if (!m_raceStarted)
			{
				// The race counts as started once the last reconciled tick or any queued tick
				// passes 0.5 s; before that the simulation is not advanced.
				if (m_oldTicksFast[0] != null && m_oldTicksFast[0].RaceTime > k_maxBufferDuration)
				{
					m_raceStarted = true;
				}
				
				foreach (RaceTickFast t in m_realTicks)
				{
					if (t.RaceTime > k_maxBufferDuration)
					{
						m_raceStarted = true;
						break;
					}
				}
			}
			
			// After MaxPredictionLength frames in a row with no server tick the simulation stops
			// advancing, capping extrapolation at 64 frames by default.
			if (m_raceStarted && m_predictions < MaxPredictionLength)
			{
				m_localSimulation.UpdateTick();
			}
			
			RaceTickFast predictedTickFast = m_localSimulation.GetFastTick();
			
			// overwrite prediction data with old data
			if (m_oldTicksFast[0] != null)
			{
				predictedTickFast = m_oldTicksFast[0].WithPredictionDataFrom(predictedTickFast);
			}

			predictedTickFast.FakeTick = true;
			
			if (!hasReceivedServerTick)
			{
				m_predictions++;
				m_totalPredicted++;
				return predictedTickFast;
			}

			m_predictions = 0;
			m_latestServerTime = m_realTicks[m_realTicks.Count - 1].RaceTime;


			// slowly adjust the predicted tick towards the server tick
			m_raceTime = reconcileRaceTime(dt, m_raceTime, m_latestServerTime);
			
			// The oldest queued tick is still ahead of local time, so keep extrapolating and count
			// the frame as jitter fill.
			if (m_realTicks[0].RaceTime > m_raceTime)
			{
				// extrapolate more
				m_totalFilled++;
				return predictedTickFast;
			}

			HVector2[] positionErrors = getPositionErrors(predictedTickFast, m_realTicks[0]);
			float[] yawErrors = getYawErrors(predictedTickFast, m_realTicks[0]);

			RaceTickFast tween = m_realTicks[0].WithAdjustments(positionErrors, yawErrors);
			
			// reconcile
			m_localSimulation.ReconcileWithTick(tween);
			
			// update highest seq
			m_highestSeq = m_realTicks[0].Sequence;

			m_oldTicksFast[1] = m_oldTicksFast[0];
			m_oldTicksFast[0] = m_realTicks[0];
			m_totalReal++;
			
			return predictedTickFast;
		}

		private static HVector2[] getPositionErrors(RaceTickFast predictedTickFast, RaceTickFast realTickFast)
		{
			HVector2[] predictedPositions = predictedTickFast.GetPositions();
			HVector2[] realPositions = realTickFast.GetPositions();

			HVector2[] positionErrors = new HVector2[predictedPositions.Length];
			for (int i = 0; i < positionErrors.Length; i++)
			{
				positionErrors[i] = predictedPositions[i] - realPositions[i];

				// Errors over 5 units are dropped; otherwise 90% is kept, so (3, 4), squared
				// length exactly 25, becomes (2.7, 3.6).
				if (positionErrors[i].LengthSquared() > 25)
				{
					positionErrors[i] = HVector2.zero;
				}
				else
				{
					positionErrors[i] *= 0.9f;
				}

			}

			return positionErrors;
		}

		private static float[] getYawErrors(RaceTickFast predictedTickFast, RaceTickFast realTickFast)
		{
			float[] yawsFast = predictedTickFast.GetYaws();
			float[] realYawsFast = realTickFast.GetYaws();

			float[] yawErrors = new float[yawsFast.Length];
			for (int i = 0; i < yawErrors.Length; i++)
			{
				yawErrors[i] = yawsFast[i] - realYawsFast[i];

				// Yaw differences over π/4 are ignored; smaller ones keep 75%, so 0.4 rad becomes
				// 0.3.
				if (HMathf.Abs(yawErrors[i]) > HMathf.PI / 4)
				{
					// teleport pod
					yawErrors[i] = 0;
				}
				else
				{
					yawErrors[i] *= 0.75f;
				}
			}

			return yawErrors;
		}

		public void PutTick(RaceTickFast tickFast)
		{
			m_realTicks.Add(tickFast);
		}

		/// <summary>
		/// Reconciled the local race time with the races with the server
		/// </summary>
		private float reconcileRaceTime(float dt, float localRaceTime, float latestServerTime)
		{
			float targetServerTime = latestServerTime - k_maxBufferDuration;

			float reconciledRaceTime = localRaceTime;
			
			// Stop incrementing it if we are getting too fast ahead
			if (!m_raceStarted || m_predictions >= MaxPredictionLength)
			{
				// Local time freezes before the race starts or while prediction is capped.
				return reconciledRaceTime;
			}
			
			// This code helps us snap to the packet time and not get as big of drifts
			// reconcile race time
			if (targetServerTime > reconciledRaceTime)
			{
				// Behind the target, jump straight to it: local 10.0 and newest server 10.8 give
				// target 10.3 and a result of 10.3; otherwise time advances at 90% of dt.
				dt = targetServerTime - reconciledRaceTime;
			}
			else
			{
				dt *= 0.9f;
			}

			reconciledRaceTime += dt;

			return reconciledRaceTime;
		}
	}
}
