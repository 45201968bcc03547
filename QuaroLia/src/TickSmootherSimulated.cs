/*
 * Drives a local prediction simulation and corrects it with server ticks buffered through PutTick.
 * Once the race has started, each GetTick steps the simulation, combines its tick with the last
 * real tick through WithPredictionDataFrom, and returns the result as a fake tick. When the oldest
 * buffered real tick has reached the local clock, the prediction's scaled position and yaw errors
 * against it are applied to that tick. The adjusted tick then goes to ReconcileWithTick, and the
 * real tick becomes the latest reference.
 */
using System.Collections.Generic;
using System.Linq;
using QuaroLia.Messages;
using UnityEngineNetStandard;

namespace QuaroLia
{
    public class TickSmootherSimulated : ITickSmoother
    {
        private LocalPredictionRace m_localSimulation;
        private List<RaceTickFast> m_realTicks = new List<RaceTickFast>();
        private float m_raceTime;
        private int m_totalPredicted;
        private int m_totalFilled;
        private int m_totalReal;
        private int m_jitterBufferLength;
        /// <summary>
        /// Holds the sequence of the last real tick consumed, not a running maximum; DebugString
        /// divides by it.
        /// </summary>
        private uint m_highestSeq;
        private const float k_maxBufferDuration = 0.5f;
        private float m_latestServerTime;
        private bool m_raceStarted;
        private RaceTickFast[] m_oldTicksFast = new RaceTickFast[2];
        public int MaxPredictionLength = 64;
        private int m_predictions = 0;

        public TickSmootherSimulated(LocalPredictionRace simulation)
        {
            m_localSimulation = simulation;
        }

        public string DebugString
        {
            get
            {
                // Both rates are taken against that sequence number; the Jitter line shows gap
                // fills and the Gaps line shows predictions.
                var fillProportion = m_totalFilled / (float) m_highestSeq;
                var predictionProportion = m_totalPredicted / (float) m_highestSeq;
                return
                    "Smoothing: Without Jitter Fix"
                 + $"\nJitter buffer: {m_jitterBufferLength}"
                 + $"\nPrediction: {m_predictions}/{MaxPredictionLength}"
                 + $"\nJitter: {fillProportion:P}"
                 + $"\nGaps: {predictionProportion:P}";
            }
        }

        public RaceTickFast GetTick(float dt)
        {
            m_realTicks = m_realTicks
                .Where(t => t.RaceTime >= m_raceTime)
                .OrderBy(t => t.Sequence)
                .ToList();
            m_jitterBufferLength = m_realTicks.Count;
            bool haveTicksToApply = m_jitterBufferLength > 0;

            // The race counts as started once the last real tick or any buffered one is past 0.5
            // s. Until then the clock and simulation stay still, and the flag is never cleared.
            if (!m_raceStarted)
            {
                if (m_oldTicksFast[0] != null && m_oldTicksFast[0].RaceTime > k_maxBufferDuration)
                {
                    m_raceStarted = true;
                }
                foreach (var tick in m_realTicks)
                {
                    if (tick.RaceTime > k_maxBufferDuration)
                    {
                        m_raceStarted = true;
                        break;
                    }
                }
            }
            // After MaxPredictionLength calls in a row with nothing buffered, the simulation stops
            // advancing until a real tick arrives.
            if (m_raceStarted && m_predictions < MaxPredictionLength)
            {
                m_raceTime += dt;
                m_localSimulation.UpdateTick();
            }

            var tickForThisPass = m_localSimulation.GetFastTick();
            if (m_oldTicksFast[0] != null)
                tickForThisPass = m_oldTicksFast[0].WithPredictionDataFrom(tickForThisPass);
            // The tick is flagged fake whether or not a real tick was merged in.
            tickForThisPass.FakeTick = true;

            if (!haveTicksToApply)
            {
                m_predictions++;
                m_totalPredicted++;
                return tickForThisPass;
            }

            m_predictions = 0;
            m_latestServerTime = m_realTicks[m_realTicks.Count - 1].RaceTime;
            // dt was added above only when the simulation stepped, so here the clock is only
            // pulled forward.
            m_raceTime = HMathf.Max(m_raceTime, m_latestServerTime - k_maxBufferDuration); // Keep the most recent N seconds of ticks buffered

            // Gap fix
            // Don't go forward
            if (m_realTicks[0].RaceTime > m_raceTime)
            {
                // The real tick stays buffered, and the prediction is returned until the clock
                // reaches it.
                m_totalFilled++;
                return tickForThisPass;
            }

            // Errors are predicted minus real, per car index; both ticks must list the same cars
            // in the same order.
            var positionErrors = getPositionErrors(tickForThisPass, m_realTicks[0]);
            var yawErrors = getYawErrors(tickForThisPass, m_realTicks[0]);
            var tickFastWithAdjustments = m_realTicks[0].WithAdjustments(positionErrors, yawErrors);
            m_localSimulation.ReconcileWithTick(tickFastWithAdjustments);
            m_highestSeq = m_realTicks[0].Sequence;
            m_oldTicksFast[1] = m_oldTicksFast[0];
            m_oldTicksFast[0] = m_realTicks[0];
            m_totalReal++;
            // The corrected real tick feeds the simulation, but this call still returns the
            // prediction made before reconciling.
            return tickForThisPass;
        }

        private static HVector2[] getPositionErrors(RaceTickFast predictedTickFast, RaceTickFast realTickFast)
        {
            var predictedPositions = predictedTickFast.GetPositions();
            var realPositions = realTickFast.GetPositions();
            var positionErrors = new HVector2[predictedPositions.Length];
            for (int i = 0; i < positionErrors.Length; i++)
            {
                positionErrors[i] = (predictedPositions[i] - realPositions[i]);
                // A squared length above 25 means more than 5 units apart, and that error is
                // dropped; (3, 4) is exactly 5, so it is kept and scaled to (2.7, 3.6).
                if (positionErrors[i].LengthSquared() > 25f)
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
            var predictedYaws = predictedTickFast.GetYaws();
            var realYaws = realTickFast.GetYaws();
            var yawErrors = new float[predictedYaws.Length];
            for (int i = 0; i < yawErrors.Length; i++)
            {
                yawErrors[i] = (predictedYaws[i] - realYaws[i]);
                // This is a plain difference without wrapping: yaws of 3.1 and -3.1 differ by 6.2,
                // which is above pi/4, so the error is zeroed; smaller errors keep 75%.
                if (HMathf.Abs(yawErrors[i]) > HMathf.PI / 4)
                {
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
    }
}
