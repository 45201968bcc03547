/*
 * Buffers race ticks from PutTick and returns one per GetTick call, measured against a local
 * playback clock, raceTime. When ticks are buffered, the clock advances by dt but is kept within
 * 0.5 s of the newest tick. The oldest tick is then returned, or, if it is still ahead of the
 * clock, a tick interpolated between the last returned tick and it. When none are buffered,
 * positions are extrapolated from the last two returned ticks for up to maxPredictionLength calls
 * in a row; otherwise the last real tick is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaroLia.Helpers;
using QuaroLia.Messages;
using UnityEngineNetStandard;

namespace QuaroLia
{
    public class TickSmootherSimplified : ITickSmoother
    {
        /// <summary>
        /// This list stays unsorted until GetTick filters and orders it; a returned tick stays here
        /// until the clock passes its RaceTime.
        /// </summary>
        private List<RaceTickFast> ticks = new List<RaceTickFast>();
        private float raceTime;
        private int totalPredicted;
        private int totalFilled;

        public bool FillGaps = true;
        public bool Predict = true;
        public int maxPredictionLength = 8;
        private const float k_maxBufferDuration = 0.5f;
        private float latestServerTime;
        /// <summary>
        /// Slot 0 is the last real tick returned and slot 1 the one before; prediction and gap
        /// filling work from these.
        /// </summary>
        private RaceTickFast[] m_oldTicksFast = new RaceTickFast[2];

        /// <summary>
        /// Counts consecutive predicted ticks; it is reset to zero whenever real ticks are
        /// buffered.
        /// </summary>
        private int predictions = 0;

        /// <summary>
        /// Reports the count of gap-filled ticks.
        /// </summary>
        public int SkippedTicks => totalFilled;

        public string DebugString
        {
            get
            {
                return
                    "Smoothing: Fixed time lerp"
                 + $"\nPrediction: {predictions}/{maxPredictionLength}"
                 + $"\nTotal predicted: {totalPredicted}"
                 + $"\nTotal gaps filled: {totalFilled}";
            }
        }

        public RaceTickFast GetTick(float dt)
        {
            // Don't smooth things that are still in the past
            ticks = ticks
                .Where(t => t.RaceTime >= raceTime)
                .OrderBy(t => t.Sequence)
                .ToList();

            if (!ticks.Any()) // We have no ticks to tween between, predict or quit
            {
                if (Predict && predictions < maxPredictionLength && m_oldTicksFast[0] != null && m_oldTicksFast[1] != null)
                {
                    // A tick returned twice fills both history slots with one sequence, which
                    // CreatePredictedTick would reject, so that tick is repeated instead.
                    if (m_oldTicksFast[0].Sequence == m_oldTicksFast[1].Sequence)
                        return m_oldTicksFast[0];
                    // The clock moves only while predicting; the fallback branch leaves it
                    // unchanged.
                    raceTime += dt;
                    // The older tick goes first, since CreatePredictedTick needs the lower
                    // sequence first.
                    RaceTickFast predicted = CreatePredictedTick(m_oldTicksFast[1], m_oldTicksFast[0], raceTime);
                    totalPredicted++;
                    predictions++;
                    return predicted;
                }
                else
                {
                    // This is null before any real tick has been returned.
                    return m_oldTicksFast[0];
                }
            }
            else // We have some ticks to tween between
            {
                predictions = 0;
                latestServerTime = ticks[ticks.Count - 1].RaceTime;
                // E.g. raceTime 10.0, dt 0.02 and a newest tick at 10.8 give max(10.02, 10.3) =
                // 10.3, so the clock jumps forward to stay 0.5 s behind.
                raceTime = HMathf.Max(raceTime + dt, latestServerTime - k_maxBufferDuration);

                if (FillGaps && ticks[0].RaceTime > raceTime && m_oldTicksFast[0] != null &&
                    m_oldTicksFast[0].Sequence != ticks[0].Sequence)
                {
                    var gap = CreateLerpedTick(m_oldTicksFast[0], ticks[0], raceTime);
                    totalFilled++;
                    // History is left unchanged, so later calls keep interpolating from the same
                    // start until the clock reaches ticks[0].
                    return gap;
                }

                m_oldTicksFast[1] = m_oldTicksFast[0];
                m_oldTicksFast[0] = ticks[0];
                return m_oldTicksFast[0];
            }
        }

        public void PutTick(RaceTickFast tickFast)
        {
            ticks.Add(tickFast);
        }

        public static RaceTickFast CreateLerpedTick(RaceTickFast start, RaceTickFast end, float raceTime)
        {
            ArgCheck.NotNull(start, end);
            // Requires start before end in sequence, and raceTime strictly between their race
            // times.
            if (start.Sequence >= end.Sequence)
            {
                throw new ArgumentException($"start {start.Sequence} and end {end.Sequence} ticks in the wrong sequence order");
            }
            if (raceTime <= start.RaceTime || raceTime >= end.RaceTime)
            {
                throw new ArgumentOutOfRangeException(nameof(raceTime), $"{raceTime} out of start->end range {start.RaceTime}->{end.RaceTime}");
            }

            // E.g. start at 2.0, end at 2.1 and raceTime 2.04 give t = 0.4.
            var t = HMathf.InverseLerp(start.RaceTime, end.RaceTime, raceTime);

            // The car count comes from start; end is indexed the same way, so it must hold at
            // least as many cars in the same order.
            var carTicks = new CarTickFast[start.TickUpdates.Length];
            for (int i = 0; i < carTicks.Length; i++)
            {
                var startCar = start.TickUpdates[i];
                var endCar = end.TickUpdates[i];
                carTicks[i] = startCar; // This keeps me from having to figure out how to lerp yaw rates and suspension :)

                var startPos = new HVector2(startCar.WorldPosX, startCar.WorldPosY);
                var endPos = new HVector2(endCar.WorldPosX, endCar.WorldPosY);
                var lerpedPos = HVector2.Lerp(startPos, endPos, t);
                carTicks[i].WorldPosX = lerpedPos.x;
                carTicks[i].WorldPosY = lerpedPos.y;

                var startYaw = startCar.Yaw;
                var endYaw = endCar.Yaw;
                var lerpedYaw = LerpRad(startYaw, endYaw, t);
                carTicks[i].Yaw = lerpedYaw;
            }

            // The result carries start's header sequence and is flagged fake.
            var fakeTick = new RaceTickFast(carTicks, raceTime) {FakeTick = true};
            fakeTick.Header = new Zalnovia.Core.UDP.ZalnoviaUDPProtocolHeader();
            fakeTick.Header.sequence = start.Header.sequence;

            return fakeTick;
        }

        public static RaceTickFast CreatePredictedTick(RaceTickFast tick0, RaceTickFast tick1, float raceTime)
        {
            ArgCheck.NotNull(tick0, tick1);

            if (tick0.Sequence >= tick1.Sequence)
                throw new ArgumentException($"{tick0.Sequence} >= {tick1.Sequence}. Ticks should be passed in the other way round.");
            if (tick0.TickUpdates.Length != tick1.TickUpdates.Length)
                throw new ArgumentException(
                    $"{tick0.TickUpdates.Length} cars in first tick, ${tick1.TickUpdates.Length} in second. This behaviour is not supported");
            if (tick0.RaceTime == tick1.RaceTime)
                throw new ArgumentException("tick0 and tick1 have the same racetime");

            // t is not clamped here: tick0 at 1.0, tick1 at 1.1 and raceTime 1.15 give t = 1.5.
            var t = (raceTime - tick0.RaceTime) / (tick1.RaceTime - tick0.RaceTime);

            var predictedPositions = new HVector2[tick0.TickUpdates.Length];
            // The cloned array keeps the position writes below out of tick1's own array; yaw and
            // every other car field are tick1's.
            var newCarTicks = tick1.TickUpdates.Clone() as CarTickFast[];
            var fakeTick = new RaceTickFast(newCarTicks, tick1.RaceTime);
            for (int i = 0; i < predictedPositions.Length; i++)
            {
                var car0 = tick0.TickUpdates[i];
                var car1 = tick1.TickUpdates[i];
                var pos0 = new HVector2(car0.WorldPosX, car0.WorldPosY);
                var pos1 = new HVector2(car1.WorldPosX, car1.WorldPosY);
                predictedPositions[i] = HVector2.Lerp(pos0, pos1, t);
            }

            for (int i = 0; i < fakeTick.TickUpdates.Length; i++)
            {
                var fakeCar = fakeTick.TickUpdates[i];
                fakeCar.WorldPosX = predictedPositions[i].x;
                fakeCar.WorldPosY = predictedPositions[i].y;
                fakeTick.TickUpdates[i] = fakeCar;
            }

            fakeTick.RaceTime = raceTime;
            fakeTick.FakeTick = true;
            fakeTick.Header = new Zalnovia.Core.UDP.ZalnoviaUDPProtocolHeader();
            fakeTick.Header.sequence = tick1.Header.sequence;

            return fakeTick;
        }

        /// <summary>
        /// Takes the shorter way round the circle: a = 3.0 and b = -3.0 give delta = 0.283 after
        /// wrapping, so t = 0.5 returns about 3.14 rather than 0; t is clamped to [0, 1].
        /// </summary>
        private static float LerpRad(float a, float b, float t)
        {
            float delta = HMathf.Repeat(b - a, 2f * HMathf.PI);
            if (delta > HMathf.PI)
                delta -= 2f * HMathf.PI;
            return a + delta * HMathf.Clamp01(t);
        }

    }
}
