using System;
using System.Collections.Generic;
using System.Linq;
using QuaroLia.Messages;
using UnityEngineNetStandard;
using Xunit;

namespace QuaroLia.Tests
{
	/// <summary>
	/// Each smoother plays the client: it is fed the fast ticks of a real race as they arrive, one
	/// PutTick and one GetTick per frame, with ticks 20-22 lost and tick 11 arriving after tick 12.
	/// </summary>
	[Collection(nameof(ProcessWideState))]
	public class SmootherTests
	{
		private const float k_frame = ServerRace.k_tickRate;
		private const int k_car = 1;

		private static List<RaceTickFast> arrivals(List<RaceTickFast> stream)
		{
			List<RaceTickFast> arrivals = stream.Where((t, i) => i < 20 || i > 22).ToList();
			(arrivals[11], arrivals[12]) = (arrivals[12], arrivals[11]);
			return arrivals;
		}

		private static HVector2 pos(RaceTickFast tick, int car = k_car) => new HVector2(tick.TickUpdates[car].WorldPosX, tick.TickUpdates[car].WorldPosY);

		private static HVector2[] positions(RaceTickFast tick) => Enumerable.Range(0, tick.TickUpdates.Length).Select(car => pos(tick, car)).ToArray();

		/// <summary>
		/// The ticks the smoother gives back, one frame of dt per arriving tick, then more frames
		/// with nothing arriving.
		/// </summary>
		private static List<RaceTickFast> play(ITickSmoother smoother, IEnumerable<RaceTickFast> arriving, float dt, int framesAfter)
		{
			var played = new List<RaceTickFast>();
			foreach (RaceTickFast tick in arriving)
			{
				smoother.PutTick(tick);
				played.Add(smoother.GetTick(dt));
			}
			for (int i = 0; i < framesAfter; i++)
			{
				played.Add(smoother.GetTick(dt));
			}
			return played;
		}

		/// <summary>
		/// Car k_car of actual is where a straight line from tick a to tick b puts it at actual's
		/// race time (past b when the time is later than b's).
		/// </summary>
		private static void assertOnLine(RaceTickFast a, RaceTickFast b, RaceTickFast actual)
		{
			float t = (actual.RaceTime - a.RaceTime) / (b.RaceTime - a.RaceTime);
			HVector2 expected = pos(a) + (pos(b) - pos(a)) * t;
			Assert.True(HVector2.Distance(expected, pos(actual)) < 0.01f, $"expected {expected}, got {pos(actual)} at t={t}");
		}

		[Fact]
		public void Simplified_LerpsBetweenRealTicksAndPredictsWhenTheStreamStops()
		{
			List<RaceTickFast> stream = TestRace.RaceStream(90, 40);
			var smoother = new TickSmootherSimplified();
			List<RaceTickFast> played = play(smoother, arrivals(stream), k_frame / 2, 40);

			// Up to the last real tick, playback never goes back in time, the late tick included.
			RaceTickFast last = stream[stream.Count - 1];
			int lastPlayed = played.IndexOf(last);
			Assert.True(lastPlayed > 0);
			Assert.All(Enumerable.Range(1, lastPlayed), i => Assert.True(played[i].RaceTime >= played[i - 1].RaceTime));

			// Across the lost ticks it plays ticks lerped between the real ones either side.
			RaceTickFast before = stream[19], after = stream[23];
			List<RaceTickFast> gap = played.Where(p => p.RaceTime > before.RaceTime && p.RaceTime < after.RaceTime).ToList();
			Assert.NotEmpty(gap);
			Assert.All(gap, p => Assert.True(p.FakeTick));
			Assert.All(gap, p => assertOnLine(before, after, p));

			// When the stream stops it predicts on from the last two real ticks, then holds the last.
			RaceTickFast secondLast = stream[stream.Count - 2];
			List<RaceTickFast> predicted = played.Skip(lastPlayed + 1).TakeWhile(p => p.FakeTick).ToList();
			Assert.Equal(smoother.maxPredictionLength, predicted.Count);
			Assert.All(predicted, p => Assert.True(p.RaceTime > last.RaceTime));
			Assert.All(predicted, p => assertOnLine(secondLast, last, p));
			Assert.Same(last, played[played.Count - 1]);
		}

		[Fact]
		public void ElasticTiming_BuffersFillsGapsWithLerpedTicksAndPlaysFasterWhenFull()
		{
			List<RaceTickFast> stream = TestRace.RaceStream(90, 80);
			List<RaceTickFast> arriving = arrivals(stream);
			// Here tick 13 arrives before 12 and 11, and both of those are late.
			arriving.Insert(11, arriving[13]);
			arriving.RemoveAt(14);
			var smoother = new TickSmootherElasticTiming();
			var played = new List<RaceTickFast>();
			for (int i = 0; i < 40; i++)
			{
				smoother.PutTick(arriving[i]);
				// However long the frame, the first tick is held while eight or fewer are buffered.
				played.Add(smoother.GetTick(i < 9 ? 1f : k_frame));
			}
			Assert.All(played.Take(9), p => Assert.Same(stream[0], p));

			// Then ticks play in sequence; the late ones are dropped.
			Assert.All(Enumerable.Range(1, played.Count - 1), i => Assert.True(played[i].Sequence >= played[i - 1].Sequence));
			Assert.DoesNotContain(stream[11], played);
			Assert.DoesNotContain(stream[12], played);

			// The lost ticks are replaced by ticks lerped between the real ones either side.
			RaceTickFast before = stream[19], after = stream[23];
			List<RaceTickFast> filled = played.Where(p => p.FakeTick && p.Sequence > before.Sequence).Distinct().ToList();
			Assert.Equal(Enumerable.Range(1, 3).Select(i => before.Sequence + (uint)i), filled.Select(p => p.Sequence));
			Assert.All(filled, p => Assert.InRange(p.RaceTime, before.RaceTime + 0.001f, after.RaceTime - 0.001f));
			Assert.All(filled, p => assertOnLine(before, after, p));

			// A burst fills the buffer, and it plays more than one tick a frame to catch up.
			foreach (RaceTickFast tick in arriving.Skip(40))
			{
				smoother.PutTick(tick);
			}
			List<RaceTickFast> caughtUp = play(smoother, new RaceTickFast[0], k_frame, 5);
			Assert.True(caughtUp[4].Sequence - caughtUp[0].Sequence >= 6);
		}

		[Fact]
		public void JitterFix_PredictsOnTheLocalRaceAndPullsItToTheRealTicks()
		{
			assertPredictsAndReconciles(race => new TickSmootherJitterFix(race));
		}

		[Fact]
		public void Simulated_PredictsOnTheLocalRaceAndPullsItToTheRealTicks()
		{
			assertPredictsAndReconciles(race => new TickSmootherSimulated(race));
		}

		[Fact]
		public void PredictionKeepsACarThatIsStoppedInItsPitBoxStopped()
		{
			// The local race follows the server's, reconciled every tick, while a car pits.
			var server = new ServerRace(TestRace.NewInit());
			server.Init();
			server.ChangeMode(RaceMode.Race);
			var local = new LocalPredictionRace(TestRace.NewInit());
			ServerCar car = server.Cars.GetCar(0, 0);
			car.NextPitTyres = ETyreType.Hard;
			car.PittingThisLap = true;
			for (int i = 0; i < 20000 && car.PitState != EPitState.TyreChange; i++)
			{
				server.m_matchRunner.SimulateRaceTick();
				local.ReconcileWithTick(server.GetFastTick());
				local.UpdateTick();
			}
			Assert.Equal(EPitState.TyreChange, car.PitState);

			RaceTickFast stopped = server.GetFastTick();
			local.ReconcileWithTick(stopped);
			for (int i = 0; i < 10; i++)
			{
				local.UpdateTick();
			}
			Assert.True(HVector2.Distance(pos(stopped, car.CarIndex), pos(local.GetFastTick(), car.CarIndex)) < 0.5f);
		}

		private static void assertPredictsAndReconciles(Func<LocalPredictionRace, ITickSmoother> create)
		{
			List<RaceTickFast> stream = TestRace.RaceStream(90, 60);
			Dictionary<uint, HVector2[]> real = stream.ToDictionary(t => t.Sequence, positions);
			List<RaceTickFast> played = play(create(new LocalPredictionRace(TestRace.NewInit())), arrivals(stream), k_frame, 30);
			int fed = played.Count - 30, cars = stream[0].TickUpdates.Length;

			// Every tick it gives back is a prediction, and the real ticks it was given stay as they came.
			Assert.All(played, p => Assert.True(p.FakeTick));
			Assert.All(stream, t => Assert.Equal(real[t.Sequence], positions(t)));

			// The local race starts on the grid, far from the server's cars; once it takes in real
			// ticks the prediction one frame on from each stays close to it.
			Assert.True(HVector2.Distance(pos(played[0]), real[stream[0].Sequence][k_car]) > 50f);
			List<RaceTickFast> following = played.Take(fed).Where(p => real.ContainsKey(p.Sequence)).GroupBy(p => p.Sequence).Select(g => g.First()).ToList();
			Assert.True(following.Count > fed / 2);
			foreach (RaceTickFast p in following)
			{
				for (int car = 0; car < cars; car++)
				{
					Assert.True(HVector2.Distance(pos(p, car), real[p.Sequence][car]) < 6f);
				}
			}

			// Once the buffered real ticks are used up, the prediction alone moves the racing cars on.
			RaceTickFast start = played[played.Count - 11], end = played[played.Count - 1];
			for (int car = 1; car < cars; car++)
			{
				Assert.True(HVector2.Distance(pos(start, car), pos(end, car)) > 5f);
				Assert.True(end.TickUpdates[car].NextSpan > start.TickUpdates[car].NextSpan);
			}
		}
	}
}
