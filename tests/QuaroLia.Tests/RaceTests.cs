/*
 * Runs ServerRace on the shipped data through LocalMatch, and checks the match flow, pit stops,
 * overtaking, laps, qualifying, gap times, retirements, weather and mode gates. newRace swaps the
 * race's networking for ClientToLocalServerNetworking with two RecordingClients, so each test can
 * inspect what each player was sent. send stamps a header with only a player id, startRace sets
 * the lap count and jumps straight into Race mode, and tickUntil steps the race until a condition
 * holds or a tick budget runs out. The xUnit collection keeps these tests from running in parallel
 * with other tests in the same collection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using QuaroLia.Messages;
using QuaroLia.Server;
using Xunit;
using Zalnovia.Core.UDP;

namespace QuaroLia.Tests
{
	/// <summary>
	/// Cars, qualifying and the match flow on the shipped track, as the local match joins them.
	/// </summary>
	[Collection(nameof(ProcessWideState))]
	public class RaceTests
	{
		/// <summary>
		/// Keeps every message the race sends to this player, in arrival order, so tests can check
		/// which types arrived and in what order.
		/// </summary>
		private class RecordingClient : IClientNetworkReceiver
		{
			public readonly List<UDPMessageBase> Received = new List<UDPMessageBase>();

			public RecordingClient(int playerTeamIndex)
			{
				PlayerTeamIndex = playerTeamIndex;
			}

			public int PlayerTeamIndex { get; }

			public void HandleNetworkMessage(UDPMessageBase request)
			{
				Received.Add(request);
			}
		}

		/// <summary>
		/// Reloads the shipped JSON each time, so a race never starts from data another test left
		/// behind.
		/// </summary>
		private static ServerRace newRace(int aiTeams, out ClientToLocalServerNetworking networking, out RecordingClient[] clients)
		{
			TestData.UseShippedJson();
			ServerRace race = LocalMatch.CreateRace(aiTeams);
			networking = new ClientToLocalServerNetworking(race);
			// Networking is replaced before any client is added, so the two recording clients
			// (team indices 0 and 1) receive all later messages.
			race.ReplaceNetworking(networking);
			clients = new[] { new RecordingClient(0), new RecordingClient(1) };
			foreach (var client in clients)
				networking.AddClient(client);
			return race;
		}

		private static void send(ClientToLocalServerNetworking networking, UDPMessageBase message, int playerId)
		{
			// Only playerId is set on the header, and the tests use it to say which player sent
			// the message.
			message.Header = new ZalnoviaUDPProtocolHeader { playerId = (ushort)playerId };
			networking.SendMessageToServer(message);
		}

		private static ServerRace startRace(int aiTeams, out ClientToLocalServerNetworking networking, out RecordingClient[] clients, int laps = 3)
		{
			ServerRace race = newRace(aiTeams, out networking, out clients);
			// The lap count is set before Start so the race runs for the requested number of laps.
			race.LapCount = laps;
			race.Start();
			race.ChangeMode(RaceMode.Race);
			return race;
		}

		/// <summary>
		/// The condition is checked before every tick, so a condition already true costs no ticks;
		/// with a condition that is never true and maxTicks 8 it runs exactly eight ticks and
		/// returns false.
		/// </summary>
		private static bool tickUntil(ServerRace race, Func<bool> condition, int maxTicks = 20000, Action eachTick = null)
		{
			for (int i = 0; i < maxTicks && !condition(); i++)
			{
				race.UpdateTick();
				eachTick?.Invoke();
			}
			return condition();
		}

		[Fact]
		public void LocalMatchReachesStoppingWithTheModesMessagesInOrder()
		{
			ServerRace race = newRace(1, out var networking, out var clients);
			race.Start();
			// Both players report loaded, which qualifying needs before it can move on.
			send(networking, new QualifyingPlayerLoaded(), 0);
			send(networking, new QualifyingPlayerLoaded(), 1);
			var watched = new bool[2];

			// Each player answers its first QualifyingResults once with FinishedAnim; watched
			// stops a second reply on later ticks.
			Assert.True(tickUntil(race, () => race.GetState() == SimulationInstanceState.Stopping, 20000, () =>
			{
				for (int i = 0; i < 2; i++)
				{
					if (!watched[i] && clients[i].Received.OfType<QualifyingResults>().Any())
					{
						watched[i] = true;
						send(networking, new QualifyingPlayerFinishedAnim(), i);
					}
				}
			}));

			var expected = new[] { typeof(QualifyingResults), typeof(QualifyingFinishCountdown), typeof(RaceCountDown), typeof(RaceStarted), typeof(RaceTickFast), typeof(CarFinishedLap), typeof(RaceFinished) };
			foreach (var client in clients)
			{
				int at = 0;
				foreach (var type in expected)
				{
					// Searching on from the previous match means the types must appear in this
					// order, though other messages may lie between them.
					at = client.Received.FindIndex(at, m => m.GetType() == type);
					Assert.True(at >= 0, type.Name + " missing or out of order");
				}
			}
			Assert.Contains(race.GetWinningTeam(), new[] { 0, 1 });
		}

		[Fact]
		public void DisconnectingAPlayerMidRaceSwapsTheTeamToABot()
		{
			// This test keeps the race's own networking, so the disconnect goes through its
			// sessions.
			TestData.UseShippedJson();
			ServerRace race = LocalMatch.CreateRace(1);
			race.Start();
			race.ChangeMode(RaceMode.Race);
			race.UpdateTick();

			race.Networking.DisconnectPlayer(1);
			// The tick after the disconnect is what makes the swap visible on the team.
			race.UpdateTick();

			Assert.Equal(ECarType.AIBot, race.Cars.GetTeam(1).Type);
			Assert.Equal(ECarType.Player, race.Cars.GetTeam(0).Type);
			// The player still connected (session 0) is told about the swap.
			Assert.Contains(race.GetSessions()[0].GetMessagesToSend(), m => m is PlayerSwappedForBot);

			// What still arrives from the disconnected player is dropped, so the bot keeps the team.
			var style = new SetDrivingStyle(0, EDrivingStyle.Attack);
			// Builds real bytes: a header from a session on this race's id, then the body,
			// delivered as a packet to the disconnected player's session.
			style.CreateHeader(new SessionInfo(ProtocolIds.F1, 2, race.GetId(), 1));
			var writer = new ByteWriter();
			style.SerializeHeader(writer);
			style.Serialize(writer);
			race.GetSessions()[1].RecievePacket(new ReceivedPacket(writer.Data, writer.Count, new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 9)));
			race.UpdateTick();
			Assert.Equal(ECarType.AIBot, race.Cars.GetTeam(1).Type);
			Assert.NotEqual(EDrivingStyle.Attack, race.Cars.GetCar(1, 0).DrivingStyle);
		}

		[Fact]
		public void PitRequestsTakeBothTeamCarsThroughTheirSharedBoxOneAtATimeOntoTheNewTyres()
		{
			ServerRace race = startRace(1, out var networking, out var clients);
			// Both cars of team 0 ask for hard tyres on the same lap.
			ServerCar[] team = race.Cars.GetTeamCars(0);
			foreach (ServerCar car in team)
				send(networking, new SetPitState(car.DriverIndex, ETyreType.Hard), 0);
			Assert.All(team, car => Assert.True(car.PittingThisLap));

			// The second car to reach the box queues there until its team-mate has been serviced.
			var queued = new HashSet<int>();
			Assert.True(tickUntil(race, () => team.All(car => !car.PittingThisLap && !car.InPitLane), 20000, () =>
			{
				queued.UnionWith(team.Where(car => car.PitState == EPitState.Queueing).Select(car => car.CarIndex));
				// At least one team car is never being serviced on any tick, so the two are never
				// in the box together.
				Assert.Contains(team, car => car.PitState == EPitState.None || car.PitState == EPitState.Queueing);
			}));

			// Exactly one of the two cars ever queued.
			Assert.Single(queued);
			Assert.All(team, car => Assert.Equal(ETyreType.Hard, car.CurrentTyres));
			var changes = clients[0].Received.OfType<TyresChangeStart>().ToList();
			// Each team car gets one tyre change message, matched by sorting the car indices.
			Assert.Equal(team.Select(car => car.CarIndex).OrderBy(i => i), changes.Select(change => (int)change.m_carIndex).OrderBy(i => i));
			Assert.All(changes, change => Assert.Equal(ETyreType.Hard, change.TyreType));
		}

		/// <summary>
		/// Puts a car on lap 1 at a distance round the track, on a line across it, at a speed.
		/// </summary>
		private static void place(ServerRace race, ServerCar car, float distance, float line, float speed)
		{
			// Track coordinates give a world position and a rotation for the car.
			race.TrackLayout.GetWorldCoordinatesFromTrackCoordinates(distance, line, out UnityEngineNetStandard.HVector3 position, out UnityEngineNetStandard.HQuaternion rotation);
			// For a rotation about the vertical axis y = sin(θ/2) and w = cos(θ/2), so 2·atan2(y,
			// w) returns θ.
			float yaw = 2f * (float)Math.Atan2(rotation.y, rotation.w);
			CarTickFast tick = car.GetCarFastTick();
			(tick.WorldPosX, tick.WorldPosY, tick.Yaw) = (position.x, position.z, yaw);
			tick.NextSpan = (short)race.TrackLayout.GetSpanFromPosition(new UnityEngineNetStandard.HVector2(position.x, position.z));
			(tick.VelocityX, tick.VelocityY) = ((float)Math.Sin(yaw) * speed, (float)Math.Cos(yaw) * speed);
			car.MoveTo(tick);
			car.DebugSetLap(1);
		}

		private static float lineOf(ServerRace race, ServerCar car)
		{
			CarTickFast tick = car.GetCarFastTick();
			// The car's lateral position across its next span, the same measure that place took as
			// line.
			return race.TrackLayout.GetLRCoordinateOnSpan(tick.NextSpan, new UnityEngineNetStandard.HVector2(tick.WorldPosX, tick.WorldPosY));
		}

		[Fact]
		public void ACarPassesASlowerCarOnTheSideThatIsFree()
		{
			// On the back straight: a slow car ahead left of the middle, and a team-mate alongside on
			// the right, so the side away from the slow car is taken.
			ServerRace race = startRace(1, out _, out _);
			ServerCar passing = race.Cars.GetCar(0, 0);
			place(race, passing, 1150f, 0.5f, 40f);
			place(race, race.Cars.GetCar(0, 1), 1147f, 0.8f, 40f);
			place(race, race.Cars.GetCar(2, 0), 1172f, 0.4f, 20f);

			// A condition that is never true runs the full eight ticks.
			tickUntil(race, () => false, 8);
			Assert.True(lineOf(race, passing) < 0.45f);
		}

		[Fact]
		public void ACarDrivesALapOfTheTrackDistanceThroughThreeSectorsInsideTheWalls()
		{
			ServerRace race = startRace(0, out var networking, out var clients);
			ServerCar car = race.Cars.GetCar(1, 0);
			TrackLayout layout = race.TrackLayout;

			// Waiting for lap 1 to begin means the measurement below covers one whole lap.
			Assert.True(tickUntil(race, () => car.CurrentLap == 1));
			float lapStart = car.TrackDistance;
			// Sectors sent before this lap are counted, so only this lap's sectors are taken
			// afterwards.
			int sectorsBefore = clients[0].Received.OfType<CarFinishedSector>().Count(s => s.CarIndex == car.CarIndex);
			Assert.True(tickUntil(race, () => car.CurrentLap == 2, 20000, () =>
			{
				CarTickFast tick = car.GetCarFastTick();
				Span span = layout.GetSpan(tick.NextSpan);
				var position = new UnityEngineNetStandard.HVector2(tick.WorldPosX, tick.WorldPosY);
				// On every tick the car must be on the inner side of both walls of its span.
				Assert.True(span.WallLeft.PointDistance(position) > 0f && span.WallRight.PointDistance(position) > 0f);
			}));

			// The lap must cover the track distance within 2% either side.
			Assert.InRange(car.TrackDistance - lapStart, layout.TrackDistance * 0.98f, layout.TrackDistance * 1.02f);
			var sectors = clients[0].Received.OfType<CarFinishedSector>().Where(s => s.CarIndex == car.CarIndex).Skip(sectorsBefore).ToList();
			Assert.Equal(new byte[] { 0, 1, 2 }, sectors.Select(s => s.Sector));
			float lapTime = clients[0].Received.OfType<CarFinishedLap>().Last(l => l.m_carIndex == car.CarIndex).LapTime;
			Assert.InRange(lapTime, 20f, 60f);
			// The tyres must have worn over the lap without reaching zero.
			Assert.InRange(car.GetCarFastTick().TyreCondition, 1, 126);
		}

		[Fact]
		public void ExportQualifyingWritesEachTracksSimulatedTimes()
		{
			TestData.InTemporaryWorkingDirectory(() =>
			{
				QualifyingStatsRunner.ExportQualifyingTimes();
				// The header row is skipped; each row is a track name then comma-separated times.
				List<string[]> rows = File.ReadAllLines("qualifyingLapTimes.csv").Skip(1).Select(row => row.Split(',')).ToList();
				// One row per track file, in the order Directory.GetFiles lists them.
				Assert.Equal(Directory.GetFiles("../JSON/ServerTrackData").Select(Path.GetFileNameWithoutExtension), rows.Select(row => row[0]));
				foreach (float[] times in rows.Select(row => row.Skip(1).Select(cell => float.Parse(cell, CultureInfo.InvariantCulture)).ToArray()))
				{
					// Best (the stronger team) and worst per tyre, then the hot and wet ratios: in
					// the wet softs lose more than wets.
					Assert.All(new[] { 0, 2, 4 }, best => Assert.True(times[best] > 0f && times[best] < times[best + 1]));
					Assert.True(times[7] > 1f && times[7] > times[9]);
				}
			});
		}

		[Fact]
		public void TheLocalJobPlaysAWholeMatchAndPrintsTheResult()
		{
			// Both writers are put back in finally, so later tests print where they did before,
			// even if the run throws.
			TextWriter console = Console.Out, log = UnityEngine.Debug.Output;
			var output = new StringWriter();
			Console.SetOut(output);
			try
			{
				TestData.InTemporaryWorkingDirectory(() => Assert.Equal(0, LocalMatch.Run()));
			}
			finally
			{
				Console.SetOut(console);
				UnityEngine.Debug.Output = log;
			}

			// Every car, two for each player and each of the three AI teams, in race order.
			string[] lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
			// The race order is the lines starting with two spaces that follow the "Race:" line.
			IEnumerable<string> result = lines.SkipWhile(line => line != "Race:").Skip(1).TakeWhile(line => line.StartsWith("  "));
			// Ten cars in all, numbered 1 to 10 in order.
			Assert.Equal(Enumerable.Range(1, 10), result.Select(line => int.Parse(line.Split('.')[0])));
			Assert.Matches("^Winner: player [01] ", lines.Last());
		}

		[Fact]
		public void FakedQualifyingRanksTheStrongerCarAhead()
		{
			ServerRace race = newRace(1, out _, out _);
			race.ChangeMode(RaceMode.Qualifying);
			race.fakeQualifyingResults();
			Assert.True(race.haveAllCarsQualified());
			// Ranks are worked out from the faked times.
			race.Cars.UpdateQualifyRanks();

			Assert.True(race.Cars.GetCar(1, 0).QualifyingRank < race.Cars.GetCar(0, 0).QualifyingRank);
			var ranks = race.Cars.Where(c => !c.IsSafetyCar).Select(c => c.QualifyingRank).OrderBy(r => r);
			// Every car but the safety car gets a rank, and ranks 1 to NumCars − 1 are each used
			// once.
			Assert.Equal(Enumerable.Range(1, race.Cars.NumCars - 1), ranks);

			// On a wet track each tyre's times take that tyre's wet multiplier. Oval Park's soft and
			// wet base times are within 0.1% of each other, so a car's soft time over its wet time is
			// the ratio of the two multipliers, give or take the 0.5% spread.
			F1ServerRaceInitializationObject init = TestRace.NewInit();
			init.weather = new FixedWeather(WeatherType.HeavyRain);
			var wet = new ServerRace(init);
			wet.Init();
			wet.fakeQualifyingResults();
			float ratio = wet.Rules.FakeSoftWetLapMultiplier / wet.Rules.FakeWetWetMultiplier;
			// Each car's soft/wet ratio must fall within 1% of the ratio of the multipliers.
			Assert.All(wet.Cars.Where(c => !c.IsSafetyCar), car => Assert.InRange(car.GetQualifyingTimes(ETyreType.Soft)[0] / car.GetQualifyingTimes(ETyreType.Wet)[0], ratio * 0.99f, ratio * 1.01f));
		}

		[Fact]
		public void GapTimeIsHowLongAgoTheLeaderPassedTheCarsCheckpoint()
		{
			ServerRace race = newRace(0, out _, out _);
			// With no AI teams only the four player cars are checked, indices 0 to 3.
			ServerCar[] cars = race.Cars.Where(c => !c.IsSafetyCar).ToArray();
			foreach (ServerCar car in cars)
			{
				car.DebugSetLap(1);
				car.DebugSetTrackDistance(1f);
			}
			// Checkpoints are 5 m apart: the leader reaches checkpoint k at time k.
			for (int k = 1; k <= 4; k++)
			{
				// The leader stands at 6, 11, 16 and 21 m when times 1 to 4 are marked.
				cars[0].DebugSetTrackDistance(5f * k + 1f);
				race.Cars.MarkGapTimes(k);
			}
			cars[1].DebugSetTrackDistance(16f);
			cars[2].DebugSetTrackDistance(11f);
			race.Cars.UpdateGapTimes();
			// Car 1 at 16 m passed checkpoint 3, which the leader reached at time 3, so at time 4
			// its gap is 1; car 2 at 11 m gets 4 − 2 = 2; car 3 and the leader get 0.
			Assert.Equal((0f, 1f, 2f, 0f), (cars[0].GapTime, cars[1].GapTime, cars[2].GapTime, cars[3].GapTime));
			// The players' teams have a name as the other teams do.
			Assert.Equal("Player", race.Cars.GetTeam(0).Name);
		}

		[Fact]
		public void RetirementsAndTheSafetyCarFollowTheRules()
		{
			// Ten laps give the attacking car time to run out of fuel.
			ServerRace race = startRace(1, out _, out _, 10);
			ServerCar thirsty = race.Cars.GetCar(0, 0);
			thirsty.DrivingStyle = EDrivingStyle.Attack;

			// A crashed car brings the safety car out. On track it leads the field at the capped
			// speed, no car passing it, until it is back in its box.
			ServerCar crashed = race.Cars.GetCar(1, 1);
			// The crash comes at the start of lap 2, once the field is moving.
			Assert.True(tickUntil(race, () => crashed.CurrentLap == 2));
			crashed.Crash();
			Assert.True(crashed.WaitingToBeRemoved);
			float crashedAt = race.m_elapsedRealTime;
			Assert.True(tickUntil(race, () => crashed.RemovedFromTrack));
			// Real time is scaled by RaceTimeScale to race time, which must match
			// TimeToRemoveRetiredCar within 0.2 s.
			Assert.InRange((race.m_elapsedRealTime - crashedAt) * race.RaceTimeScale, race.Rules.TimeToRemoveRetiredCar - 0.2f, race.Rules.TimeToRemoveRetiredCar + 0.2f);
			Assert.True(race.IsSafetyCarActive);
			ServerCar safetyCar = race.Cars.GetSafetyCar();
			Assert.True(tickUntil(race, () => race.SafetyCarState == ServerRace.ESafetyCarState.Racing));
			Assert.True(tickUntil(race, () => race.SafetyCarState == ServerRace.ESafetyCarState.NotInPlay, 20000, () =>
			{
				if (!safetyCar.InPitLane)
					Assert.All(race.Cars.Where(c => !c.IsSafetyCar && !c.Retired), c => Assert.True(c.TrackDistance < safetyCar.TrackDistance && c.TrackSpeed <= race.Rules.SafetyCarActiveRaceMaxSpeed * 1.01f));
			}));

			// Attacking all race runs the tank dry before the end.
			Assert.True(tickUntil(race, () => thirsty.Retired));
			Assert.Equal(ERetiredState.OutOfFuel, thirsty.GetCarFastTick().RetiredState);
			// It must retire before the last lap.
			Assert.True(thirsty.CurrentLap < race.LapCount);
		}

		[Fact]
		public void AnAnnouncedWeatherChangeHappensOnTheAnnouncedTick()
		{
			ServerRace race = startRace(0, out _, out var clients, 10);
			// The NextChangeTime from the last WeatherUpdate is the time the first weather change
			// was announced for.
			float announced = clients[0].Received.OfType<WeatherUpdate>().Last().NextChangeTime;
			Assert.True(tickUntil(race, () => race.Weather.CurrentWeatherIndex != 0));
			// The change must land within one tick either side of that time.
			Assert.InRange(race.m_elapsedRealTime, announced - ServerRace.k_tickRate, announced + ServerRace.k_tickRate);
		}

		[Fact]
		public void AWetRaceStartsOnWetTyresAfterQualifying()
		{
			F1ServerRaceInitializationObject init = TestRace.NewInit();
			// Fixed heavy rain for the whole race.
			init.weather = new FixedWeather(WeatherType.HeavyRain);
			var race = new ServerRace(init);
			race.Init();
			race.Start();
			race.ChangeMode(RaceMode.Qualifying);
			// One qualifying tick comes before Race mode starts.
			race.UpdateTick();
			race.ChangeMode(RaceMode.Race);
			Assert.All(race.Cars.Where(c => !c.IsSafetyCar), c => Assert.Equal(ETyreType.Wet, c.CurrentTyres));
		}

		[Fact]
		public void BoostAndTyreChoicesAreRefusedOutsideTheirModes()
		{
			TestData.UseShippedJson();
			var boost = new BoostRaceData { Guid = Guid.NewGuid().ToString(), Owned = 1 };
			F1ServerRaceInitializationObject init = LocalMatch.CreateInit(LocalMatch.k_trackName, 0);
			init.LiveMatch = true;
			// Only team 0 has a boost, owned once; the other team's list is empty.
			init.boosts = new[] { new[] { boost }, new BoostRaceData[0] };
			var race = new ServerRace(init);
			race.Init();
			ServerCar car = race.Cars.GetCar(0, 0);
			var setBoost = new SetBoost(0, new Guid(boost.Guid)) { Header = new ZalnoviaUDPProtocolHeader() };
			// Both messages carry an empty header so the race can handle them directly.
			var setTyres = new SetStartingTyres(0, ETyreType.Hard) { Header = new ZalnoviaUDPProtocolHeader() };

			race.ChangeMode(RaceMode.Race);
			race.HandleNetworkMessage(setBoost);
			race.HandleNetworkMessage(setTyres);
			// In Race mode the race refuses both the boost and the tyre choice.
			Assert.Null(car.Boost);
			Assert.NotEqual(ETyreType.Hard, car.CurrentTyres);

			race.ChangeMode(RaceMode.QualifyingEndCountdown);
			race.HandleNetworkMessage(setBoost);
			race.HandleNetworkMessage(setTyres);
			// In QualifyingEndCountdown both are accepted, and the car holds the same boost
			// instance.
			Assert.Same(boost, car.Boost);
			Assert.Equal(ETyreType.Hard, car.CurrentTyres);
		}
	}
}
