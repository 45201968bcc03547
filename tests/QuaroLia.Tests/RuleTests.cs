using System;
using System.Collections.Generic;
using System.Linq;
using QuaroLia.Helpers;
using QuaroLia.Messages;
using UnityEngineNetStandard;
using Xunit;
using Zalnovia.Core;
using Zalnovia.Core.UDP;

namespace QuaroLia.Tests
{
	/// <summary>
	/// The rules of the parts the client helpers and the race rest on, one test per part.
	/// </summary>
	[Collection(nameof(ProcessWideState))]
	public class RuleTests
	{
		private static Weather fixedFactor(float factor)
		{
			var weather = new Weather { MinWeatherFactor = factor, MaxWeatherFactor = factor };
			weather.Init(new Random(1));
			return weather;
		}

		[Fact]
		public void Weather_BandsAdvanceAndWetness()
		{
			// Bands by factor; from 50 it rains and the track starts wet.
			var bands = new (float, WeatherType)[] { (0f, WeatherType.Sunny), (19.9f, WeatherType.Sunny), (20f, WeatherType.PartlyCloudy),
				(30f, WeatherType.Cloudy), (49.9f, WeatherType.Cloudy), (50f, WeatherType.LightRain), (75f, WeatherType.HeavyRain), (100f, WeatherType.HeavyRain) };
			foreach ((float factor, WeatherType band) in bands)
			{
				Weather weather = fixedFactor(factor);
				Assert.Equal((band, band), (weather.GetWeather(), weather.QualifyingWeather));
				Assert.Equal(factor >= 50f ? 1f : 0f, weather.m_trackWetness);
			}

			// Advance steps one factor per period, scaled by RateOfChange, and wraps after the fifty.
			var timeline = new Weather { Frequency = 10f, RateOfChange = 2f };
			timeline.Init(new Random(2));
			timeline.Advance(2f);
			Assert.Equal((0, 3f), (timeline.CurrentWeatherIndex, timeline.GetTimeToNextWeather()));
			timeline.Advance(3f);
			Assert.Equal(1, timeline.CurrentWeatherIndex);
			timeline.Advance(49 * 5f);
			Assert.Equal(0, timeline.CurrentWeatherIndex);

			// Wetness moves by the band's rate times 0.015 a second, kept within 0..1.
			var rules = new GameRules { SunnyWetnessRate = -2f, PartlyCloudyWetnessRate = -1f, CloudyWetnessRate = -0.5f, LightRainWetnessRate = 0.5f, HeavyRainWetnessRate = 1f };
			foreach ((float factor, float rate) in new[] { (0f, -2f), (25f, -1f), (40f, -0.5f), (60f, 0.5f), (90f, 1f) })
			{
				Weather weather = fixedFactor(factor);
				weather.m_trackWetness = 0.5f;
				weather.UpdateWetness(10f, rules);
				Assert.Equal(0.5f + rate * 0.15f, weather.m_trackWetness, 4);
				weather.UpdateWetness(1000f, rules);
				Assert.Equal(rate > 0 ? 1f : 0f, weather.m_trackWetness);
			}

			// The chance of rain is the share of the factor range at 50 or above.
			Assert.Equal(0f, new Weather { MinWeatherFactor = 0f, MaxWeatherFactor = 15f }.PercentageChanceOfRain);
			Assert.Equal(37.5f, new Weather { MinWeatherFactor = 0f, MaxWeatherFactor = 80f }.PercentageChanceOfRain);
		}

		[Fact]
		public void FixedAndDryThenWetWeather()
		{
			// A fixed weather holds its type for the whole session.
			foreach (WeatherType type in new[] { WeatherType.Sunny, WeatherType.PartlyCloudy, WeatherType.Cloudy, WeatherType.LightRain, WeatherType.HeavyRain })
			{
				var weather = new FixedWeather(type);
				weather.Init(new Random(0));
				Assert.Equal((type, type, type, type), (weather.GetWeather(), weather.GetWeather(0), weather.GetWeather(1), weather.QualifyingWeather));
				Assert.Equal(type.IsRainy() ? 1f : 0f, weather.m_trackWetness);
			}
			Assert.Throws<ArgumentOutOfRangeException>(() => new FixedWeather(WeatherType.None).Init(new Random(0)));

			// Dry then wet: dry on a dry track for 40 seconds, then heavy rain.
			var dryThenWet = new DryThenWetWeather();
			dryThenWet.Init(new Random(0));
			Assert.Equal((WeatherType.Sunny, WeatherType.HeavyRain, 0f), (dryThenWet.GetWeather(0), dryThenWet.GetWeather(1), dryThenWet.m_trackWetness));
			Assert.Equal(40f, dryThenWet.GetTimeToNextRain());
			dryThenWet.Advance(40f);
			Assert.Equal((WeatherType.HeavyRain, true), (dryThenWet.GetWeather(), dryThenWet.IsRaining));
		}

		/// <summary>
		/// A point on the square lap below (x, z on the ground), its edges 6 m to each side of dir.
		/// </summary>
		private static AITrackPoint trackPoint(HVector2 at, HVector2 dir, bool pit)
		{
			var position = new HVector3(at.x, 0f, at.y);
			HVector3 left = new HVector3(-dir.y, 0f, dir.x) * 6f;
			return new AITrackPoint { Position = position, PositionLeft = position + left, PositionRight = position - left,
				Type = pit ? AITrackPoint.EType.PitLane : AITrackPoint.EType.Normal, IsPitLane = pit };
		}

		/// <summary>
		/// The point s metres round an 800 m square lap that starts at (100, 0) heading +x.
		/// </summary>
		private static HVector2 square(float s)
		{
			s %= 800f;
			return s <= 100f ? new HVector2(100f + s, 0f) : s <= 300f ? new HVector2(200f, s - 100f)
				: s <= 500f ? new HVector2(500f - s, 200f) : s <= 700f ? new HVector2(0f, 700f - s) : new HVector2(s - 700f, 0f);
		}

		private static void assertNear(HVector3 expected, HVector3 actual) => Assert.True(HVector3.Distance(expected, actual) < 0.01f, $"expected {expected}, got {actual}");

		[Fact]
		public void TrackLayout_ImportBakeAndTrackPositions()
		{
			// 40 points 20 m apart round the square, with the grid at (60, 0), and a pit lane of 20
			// points 6 m apart inside the bottom straight, from (22, 15) to (136, 15).
			List<AITrackPoint> main = Enumerable.Range(0, 40).Select(i => trackPoint(square(20f * i), (square(20f * i + 20f) - square(20f * i)).Normalized(), false)).ToList();
			List<AITrackPoint> pit = Enumerable.Range(0, 20).Select(k => trackPoint(new HVector2(22f + 6f * k, 15f), new HVector2(1f, 0f), true)).ToList();
			main[38].Type = AITrackPoint.EType.Grid1;
			var layout = new TrackLayout();
			Assert.Equal(0, layout.Import(main, pit));

			// Import marks what is missing: pit start two points before the main point nearest the
			// pit entry, pit end two after the one nearest its exit, the pit lane start line nearest
			// point 0 with the pit boxes behind it, and two sector starts a third of the way apart.
			List<AITrackPoint> points = layout.TrackPoints;
			Assert.Equal((AITrackPoint.EType.PitStart, AITrackPoint.EType.PitEnd, AITrackPoint.EType.PitLaneStartLine), (points[34].Type, points[4].Type, points[53].Type));
			Assert.Equal(Enumerable.Range((int)AITrackPoint.EType.PitSafety, 13).Select(t => (AITrackPoint.EType)t), Enumerable.Range(0, 13).Select(k => points[52 - k].Type));
			Assert.Equal(new[] { 12, 25 }, Enumerable.Range(0, 60).Where(i => points[i].Type == AITrackPoint.EType.StartSector));

			// Bake: 5 m spans numbered by their distance round the lap, then the pit spans, whose
			// distances run on from the pit start to the lap's end, and from 0 at the pit lane start
			// line to the pit end.
			layout.Bake();
			Assert.Equal((160, 192, 800f, 136, 16, 177), (layout.NumMainLoopSpans, layout.NumSpans, layout.TrackDistance, layout.pitLaneStartSpan, layout.pitLaneEndSpan, layout.pitLaneStartLineSpan));
			Assert.All(Enumerable.Range(0, 160), i => Assert.Equal(5f * i, layout.GetSpan(i).Distance, 2));
			float[] entry = Enumerable.Range(160, 17).Select(i => layout.GetSpan(i).Distance).ToArray();
			float[] exit = Enumerable.Range(177, 15).Select(i => layout.GetSpan(i).Distance).ToArray();
			Assert.Equal(entry.OrderBy(d => d), entry);
			Assert.Equal(exit.OrderBy(d => d), exit);
			Assert.Equal((680f, 0f), (entry[0], exit[0]));
			Assert.True(entry[16] < 800f && exit[14] < 80f);

			// Positions by distance agree with the spans', and a line across the track picks an edge.
			Assert.All(new[] { 2, 5, 21, 159 }, i => assertNear(layout.GetSpan(i).GetPosition(0.5f), layout.GetPositionFromDistance(layout.GetSpan(i).Distance)));
			assertNear(new HVector3(110f, 0f, 6f), layout.GetPositionFromDistance(810f, 0f));

			// Grid slots step back from the grid point, alternating sides, facing along the track.
			layout.GetGridPositionAndRotation(1, out HVector3 first, out HQuaternion firstRotation);
			layout.GetGridPositionAndRotation(2, out HVector3 second, out HQuaternion secondRotation);
			assertNear(new HVector3(60f, 0f, 3f), first);
			assertNear(new HVector3(54f, 0f, -3f), second);
			Assert.All(new[] { firstRotation, secondRotation }, rotation => Assert.Equal(Math.PI / 2, 2 * Math.Atan2(rotation.y, rotation.w), 3));

			// The next span goes into the pits only for a pitting car, through them, and out at the pit end.
			Assert.Equal((160, 136, 0), (layout.getNextSpan(135, true), layout.getNextSpan(135, false), layout.getNextSpan(159, true)));
			Assert.Equal((171, 16), (layout.getNextSpan(170, false), layout.getNextSpan(191, true)));

			// Exported, it loads back through DataService with the same spans.
			TestData.InTemporaryWorkingDirectory(() =>
			{
				layout.Export("square");
				DataService.JSONFolder = "JSON/";
				TrackLayout loaded = DataService.GetTrackLayoutByGUID("square");
				loaded.SetupSpans();
				Assert.Equal(layout.TrackDistance, loaded.TrackDistance);
				Assert.Equal(layout.spans.Select(span => (span.Distance, span.GetPosition(0f), span.GetPosition(1f))), loaded.spans.Select(span => (span.Distance, span.GetPosition(0f), span.GetPosition(1f))));
			});
		}

		[Fact]
		public void SessionInfo_AcksWhatArrivedKeepsWhatWasLostAndTracksState()
		{
			var sender = new SessionInfo(ProtocolIds.F1, 2, 0, 0);
			var receiver = new SessionInfo(ProtocolIds.F1, 2, 0, 1);
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			var lost = new RaceStarted();
			var delivered = new RaceStarted();
			foreach (RaceStarted message in new[] { lost, delivered })
			{
				message.CreateHeader(sender);
				sender.TrackSent(now, message);
			}
			// Sent, with no reply yet, is waiting until the timeout passes.
			Assert.Equal(SessionInfo.SessionConnectionState.Waiting, sender.GetState());

			// The first reliable message is lost and the second arrives: the receiver's next header
			// acks only the second, and the first stays to be resent.
			receiver.TrackReceive(now, delivered.Header);
			var reply = new UDPBasePingMessage();
			reply.CreateHeader(receiver);
			Assert.Equal(new[] { delivered.Header.sequence }, sender.TrackReceive(now, reply.Header));
			Assert.Equal(new[] { lost.Header.sequence }, sender.sentMessages.Keys);
			Assert.Equal(SessionInfo.SessionConnectionState.Connected, sender.GetState());

			// Received sequences are kept as history bits: a jump shifts it, a late one fills its bit.
			receiver.TrackReceive(now, new ZalnoviaUDPProtocolHeader { sequence = 5 });
			Assert.Equal(0b1001u, receiver.localSequenceHistory);
			receiver.TrackReceive(now, new ZalnoviaUDPProtocolHeader { sequence = 3 });
			Assert.Equal((5u, 0b1101u), (receiver.remoteSequenceNumber, receiver.localSequenceHistory));

			// Silence past the timeout disconnects, and a forced disconnect ignores what comes in.
			receiver.TrackReceive(now - 20000, new ZalnoviaUDPProtocolHeader { sequence = 6 });
			Assert.Equal(SessionInfo.SessionConnectionState.Disconnected, receiver.GetState());
			receiver.ForceDisconnect();
			Assert.Empty(receiver.TrackReceive(now, new ZalnoviaUDPProtocolHeader { sequence = 7 }));
			Assert.Equal((6u, SessionInfo.SessionConnectionState.ForceDisconnected), (receiver.remoteSequenceNumber, receiver.GetState()));
		}

		[Fact]
		public void MatchmakingData_CutsTheNameAndReadsBack()
		{
			var card = new Func<int, CardIdentifier>(i => new CardIdentifier { Id = new Guid(i, 2, 3, new byte[8]), Level = (byte)i });
			var loadout = new TeamLoadoutData { m_driver1Component = card(1), m_driver2Component = card(2), m_frontWingComponent = card(3), m_rearWingComponent = card(4),
				m_suspensionComponent = card(5), m_brakesComponent = card(6), m_engineComponent = card(7), m_gearboxComponent = card(8) };
			// The name is cut to 64 characters and a negative flag count goes out as 0.
			var player = new PlayerMatchmakingData("Zoë ☂ " + new string('x', 70), 1234567890123L, -5, loadout);

			var writer = new ByteWriter();
			player.Serialize(writer);
			Assert.Equal(writer.Count, player.GetMessageSizeBytes());
			var reader = new ByteArrayReader();
			reader.SetBytes(writer.Data, writer.Count);
			PlayerMatchmakingData read = PlayerMatchmakingData.Deserialize(reader);
			Assert.Equal(0, reader.GetBytesLeft());
			Assert.Equal(("Zoë ☂ " + new string('x', 58), 1234567890123L, 0, loadout), (read.Name, read.SocialID, read.FlagCount, read.Loadout));
		}

		[Fact]
		public void ArgCheck_Bounds()
		{
			ArgCheck.GreaterThan(0, 1, 2);
			ArgCheck.NotNull("", 0);
			// The limit is exclusive, and the first value at or below it is the one reported.
			Assert.Equal(0, Assert.Throws<ArgumentOutOfRangeException>(() => ArgCheck.GreaterThan(0, 1, 0, -1)).ActualValue);
			Assert.Throws<ArgumentNullException>(() => ArgCheck.NotNull("x", null));
		}

		[Fact]
		public void TeamInfo_SwitchesBetweenBotAndPlayerAndKnowsItsBestRank()
		{
			var race = new ServerRace(TestRace.NewInit());
			race.Init();
			TeamInfo team = race.Cars.GetTeam(1);
			Assert.False(team.m_readyToStartQualifying);

			team.ChangeToBot();
			team.ChangeToPlayer();
			Assert.All(team.Cars, car => Assert.Equal(ECarType.Player, car.Type));
			Assert.True(team.m_readyToStartQualifying);

			team.Cars[0].RaceRank = 4;
			team.Cars[1].RaceRank = 2;
			Assert.Equal(2, team.HighestRaceRank);
		}

		[Fact]
		public void UserData_MakesGuestNames()
		{
			Assert.Matches("^Guest[0-9]{6}$", UserData.FakeUserName());
		}
	}
}
