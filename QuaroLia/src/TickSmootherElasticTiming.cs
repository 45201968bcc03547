using QuaroLia.Helpers;
using QuaroLia.Messages;
using Zalnovia.Core.UDP;
using UnityEngineNetStandard;

namespace QuaroLia
{
	/// <summary>
	/// Smoother that buffers ticks and varies playback speed with buffer fill, filling small
	/// sequence gaps with interpolated ticks.
	/// </summary>
	public class TickSmootherElasticTiming : ITickSmoother
	{
		public string DebugString
		{
			get
			{
				var debugString = "Smoothing: Elastic playback speed";

				debugString += $"\nBuffer fill: {m_tickBuffer.Size}/{k_maxBufferLength}";
				debugString += $"\nPlayback speed: {m_playbackSpeed}";
				debugString += $"\nSkipped ticks: {m_skippedTicks}";
				debugString += $"\nBuffering: {m_isBuffering}";

				return debugString;
			}
		}

		private float m_timeSinceLastTickWritten;
		private RaceTickFast m_lastTickWritten;
		private RaceTickFast m_lastTickRead;

		private readonly CircularBuffer<RaceTickFast> m_tickBuffer = new CircularBuffer<RaceTickFast>(64);

		private uint m_highestSequence;
		/// <summary>
		/// Gaps longer than this flush the buffer instead of interpolating.
		/// </summary>
		private int m_maxLerpLength = 32;
		private const int k_minTickBufferLength = 8;
		private const int k_targetBufferLength = 16;
		private const int k_maxBufferLength = 32;
		private const float k_tickDeltaTime = 0.033f;
		private float m_minSpeed = 0.1f;
		private float m_maxSpeed = 4f;
		private float m_playbackSpeed;

		// Debugging
		private float m_lastTickInterval;
		private int m_lastSequenceInterval;
		private bool m_isBuffering;
		private int m_skippedTicks = 0;
		
		public RaceTickFast GetTick(float dt)
		{
			// The first tick is taken straight away so callers have something to show while the
			// buffer fills.
			if (m_lastTickRead == null && m_tickBuffer.Size > 0)
			{
				m_lastTickRead = m_tickBuffer.Read();
			}

			// Don't start trying to read ticks until we have at least the minimum
			m_isBuffering = m_tickBuffer.Size <= k_minTickBufferLength;
			// While at or below the minimum fill, the last tick read is repeated.
			if (m_isBuffering)
			{
				return m_lastTickRead;
			}

			// It's possible for there to not be a new tick ready to be read
			RaceTickFast tickRead = null;
			
			// Adaptive playback
			float fillPercent = m_tickBuffer.Size / (float) k_targetBufferLength;
			// Fill of 8 against a target of 16 plays at 0.5x; 32 plays at 2x; the result is
			// clamped to 0.1 to 4.
			m_playbackSpeed = HMathf.Clamp(fillPercent, m_minSpeed, m_maxSpeed);
			
			m_timeSinceLastTickWritten += dt * m_playbackSpeed;
			// Consumes one tick per 33 ms of scaled time; several may be skipped in one frame,
			// keeping only the last.
			while (m_timeSinceLastTickWritten > k_tickDeltaTime && m_tickBuffer.Size > 0)
			{
				tickRead = m_tickBuffer.Read();
				m_timeSinceLastTickWritten -= k_tickDeltaTime;
			}

			if (tickRead != null)
			{
				m_lastTickInterval = tickRead.RaceTime - m_lastTickRead.RaceTime;

				// If we successfully read a new tick
				bool messageHeaderIsNull = tickRead?.Header == null || m_lastTickRead?.Header == null;
				if (!messageHeaderIsNull)
				{
					m_lastSequenceInterval = (int) (tickRead.Header.sequence - m_lastTickRead.Header.sequence);
					if (m_lastSequenceInterval < 0)
					{
						HDebug.Log("This should never happen, time is moving backwards." +
								   $"seq interval: {m_lastSequenceInterval}, " +
								   $"tick interval: {m_lastTickInterval}, " +
								   $"buffer size: {m_tickBuffer.Size}");
						
						// A backwards sequence returns null for this frame without updating the
						// last tick read.
						return null;
					}
				}

				m_lastTickRead = tickRead;
			}

			return m_lastTickRead;
		}

		public void PutTick(RaceTickFast tick)
		{
			uint tickSequence = tick.Sequence;
			// Dropped ticks or out of order ticks need to recalculated
			
			int tickSequenceInterval = (int)(tickSequence - m_highestSequence);

			// Duplicates and out-of-order ticks are dropped, leaving the high-water mark where it is.
			if (tickSequenceInterval <= 0)
			{
				return;
			}
			m_highestSequence = tickSequence;

			// We should drop packets if we have too many ticks queued up
			while (m_tickBuffer.Size >= k_maxBufferLength)
			{
				m_tickBuffer.Read();
				m_skippedTicks++;
			}
			
			// No interpolation before the first tick is written; otherwise the gap is the number
			// of missing sequences, e.g. 10 after 7 gives 2.
			int gapLength = (m_lastTickWritten == null) ? (0) : (tickSequenceInterval - 1);
			if (gapLength > m_maxLerpLength)
			{
				// Flush the buffer, it contains old useless data
				while (m_tickBuffer.Size > 0)
				{
					m_tickBuffer.Read();
				}
			}
			else if (gapLength > 1)
			{
				// Gap of exactly one is not filled, so the missing tick is skipped in playback.
				RaceTickFast[] fakeTicks = CreateLerpedTicks(m_lastTickWritten, tick, tickSequenceInterval - 1);

				foreach (var t in fakeTicks)
				{
					m_tickBuffer.Write(t);
				}
			}

			m_tickBuffer.Write(tick);
			m_lastTickWritten = tick;

		}

		/// <summary>
		/// start and end must carry the same number of cars in the same order, and start must have
		/// a header for the sequence numbers.
		/// </summary>
		public static RaceTickFast[] CreateLerpedTicks(RaceTickFast start, RaceTickFast end, int gapLength)
		{
			ArgCheck.NotNull(start, end);
			ArgCheck.GreaterThan(0, gapLength);
			
			RaceTickFast[] result = new RaceTickFast[gapLength];
			for (int i = 0; i < gapLength; i++)
			{
				// Get normalized time from start to end
				float t = (i + 1) / (float) (gapLength + 1);
				
				// Lerp race time
				float raceTime = HMathf.Lerp(start.RaceTime, end.RaceTime, t);

				// Lerp car data
				CarTickFast[] carTicks = new CarTickFast[start.TickUpdates.Length];
				for (int carIndex = 0; carIndex < carTicks.Length; carIndex++)
				{
					// Lerp between cars
					CarTickFast startCar = start.TickUpdates[carIndex];
					CarTickFast endCar = end.TickUpdates[carIndex];

					// Copies non-position fields from the previous generated tick, then overwrites
					// position and yaw.
					if (i > 0)
					{
						carTicks[carIndex] = result[i - 1].TickUpdates[carIndex];
					}
					else
					{
						carTicks[carIndex] = startCar;
					}

					HVector2 startPos = new HVector2(startCar.WorldPosX, startCar.WorldPosY);
					HVector2 endPos = new HVector2(endCar.WorldPosX, endCar.WorldPosY);
					
					HVector2 lerpedPos = HVector2.Lerp(startPos, endPos, t);
					carTicks[carIndex].WorldPosX = lerpedPos.x;
					carTicks[carIndex].WorldPosY = lerpedPos.y;
					
					float startYaw = startCar.Yaw;
					float endYaw = endCar.Yaw;
					float lerpedYaw = lerpRad(startYaw, endYaw, t);

					carTicks[carIndex].Yaw = lerpedYaw;
				}

				result[i] = new RaceTickFast(carTicks, raceTime);
				result[i].FakeTick = true;
				result[i].Header = new ZalnoviaUDPProtocolHeader();
				// Generated ticks continue the start tick's sequence so later interval checks stay
				// consistent.
				result[i].Header.sequence = start.Header.sequence + 1 + (uint)i;
			}

			return result;
		}
		
		private static float lerpRad(float a, float b, float t)
		{
			// For a radian system, going from 2pi to 0 = a 0 dilemma.
			// find shortest distance between points (cirlce)
			// https://gamedev.stackexchange.com/questions/189287/lerp-between-radians-using-raw-input-does-not-seem-to-work-as-intended
			float delta = HMathf.Repeat(b - a, 2 * HMathf.PI);
			// Wraps the difference into (-pi, pi], e.g. from 6.2 to 0.1 turns by about +0.18
			// rather than -6.1.
			if (delta > HMathf.PI) delta -= 2 * HMathf.PI;

			return a + delta * HMathf.Clamp01(t);
		}
	}
}
