/*
 * Round-trips every F1 and base UDP message type through serialization and back, checking each
 * field survives. RoundTrip writes a message into a 2048-byte buffer, requires the written count
 * to stay within the size the message declares, reads it back through the factory keyed by the
 * payload type, and fails if any byte is left unread or the result is the wrong class. The header
 * test builds a session with a secret, computes the expected proof by hand with AES-CBC, compares
 * it to the header's proof, then round-trips the header itself.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using QuaroLia.Messages;
using Xunit;
using Zalnovia.Core;
using Zalnovia.Core.UDP;

namespace QuaroLia.Tests
{
	public class MessageTests
	{
		/// <summary>
		/// Four distinct fixed GUIDs used as ids throughout, so two fields swapped on the wire show
		/// up as a mismatch.
		/// </summary>
		private static readonly Guid G1 = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");
		private static readonly Guid G2 = new Guid("7c9e6679-7425-40de-944b-e07fc1f90ae7");
		private static readonly Guid G3 = new Guid("c9bf9e57-1685-4c89-bafb-ff5af830be8a");
		private static readonly Guid G4 = new Guid("3f2504e0-4f89-11d3-9a0c-0305e82c3301");
		/// <summary>
		/// xUnit builds a new test class instance for each test, so each F1 test gets its own
		/// factory; the base messages use UDPBaseMessageFactory instead.
		/// </summary>
		private readonly F1UDPMessageFactory m_f1 = new F1UDPMessageFactory();

		// Serializes, reads back through the factory and checks the whole payload was consumed.
		private static T RoundTrip<T>(UDPMessageBase msg, UDPMessageFactory factory) where T : UDPMessageBase
		{
			// A fresh writer at offset 0; writer.Count is the number of bytes the message wrote.
			var writer = new AndroidByteWriter(new byte[2048], 0);
			msg.Serialize(writer);
			Assert.InRange(writer.Count, 0, msg.GetMessageSizeBytes()); // size is an upper bound (UpdateOpponentBoosts: worst case)
			var reader = new ByteArrayReader();
			reader.SetBytes(writer.Data, writer.Count);
			// The payload type picks the class to build, so a message whose payload type maps to
			// the wrong class fails the IsType check below.
			UDPMessageBase result = factory.DeserializeMessage(msg.GetMessagePayloadType(), reader);
			// Leftover bytes mean the reader consumed less than the writer produced, which catches
			// fields read with a different size or count.
			Assert.Equal(0, reader.GetBytesLeft());
			return Assert.IsType<T>(result);
		}

		[Fact]
		public void QualifyingMessages_RoundTrip()
		{
			// These messages carry no fields, so the round trip only proves they deserialize to
			// their own type with nothing left over.
			RoundTrip<QualifyingPlayerLoaded>(new QualifyingPlayerLoaded(), m_f1); RoundTrip<QualifyingPlayerFinishedAnim>(new QualifyingPlayerFinishedAnim(), m_f1);

			var sendOut = RoundTrip<QualifyingSendOut>(new QualifyingSendOut(3, ETyreType.Hard, 0.75f, -1.25f), m_f1);
			// Tyres is compared as a byte, so ETyreType.Hard is cast to match it in the tuple.
			Assert.Equal((3, (byte)ETyreType.Hard, 0.75f, -1.25f), (sendOut.DriverIndex, sendOut.Tyres, sendOut.Aero, sendOut.Gearing));

			Assert.True(RoundTrip<QualifyingPlayerReadyUp>(new QualifyingPlayerReadyUp(true), m_f1).Ready);

			// The last run uses ETyreType.None with 0, so an empty run slot must survive as well
			// as filled ones.
			var runs = new[] { new QualifyingRun(ETyreType.Soft, 80.5f), new QualifyingRun(ETyreType.Hard, 82.25f),
				new QualifyingRun(ETyreType.Wet, 90.125f), new QualifyingRun(ETyreType.None, 0f) };
			var laps = new[] { 81.5f, 80.25f, 79.125f, 83f };
			var results = RoundTrip<QualifyingResults>(new QualifyingResults(WeatherType.LightRain, 23, laps, runs), m_f1);
			Assert.Equal(WeatherType.LightRain, results.Weather);
			Assert.Equal(23, results.Temperature);
			Assert.Equal(runs, results.AltTyreRuns);
			Assert.Equal(laps, results.LapTimes);

			// 54321 is above short.MaxValue (32767), so the test would fail if the count came back
			// through a signed 16-bit field.
			var countdown = RoundTrip<QualifyingFinishCountdown>(new QualifyingFinishCountdown(54321, true), m_f1);
			Assert.Equal(54321, countdown.Count);
			Assert.True(countdown.RivalReady);
		}

		[Fact]
		public void DriverCommands_RoundTrip()
		{
			// Each tuple compares every field of the decoded message at once, so a field decoded
			// into its neighbour fails the assert.
			var pit = RoundTrip<SetPitState>(new SetPitState(4, ETyreType.Wet), m_f1);
			Assert.Equal((4, (byte)ETyreType.Wet), (pit.DriverIndex, pit.TyreType));
			var style = RoundTrip<SetDrivingStyle>(new SetDrivingStyle(5, EDrivingStyle.Attack), m_f1);
			Assert.Equal((5, EDrivingStyle.Attack), (style.DriverIndex, style.DrivingStyle));
			var boost = RoundTrip<SetBoost>(new SetBoost(1, G1), m_f1);
			Assert.Equal((1, G1), (boost.DriverIndex, boost.BoostId));
			var tyres = RoundTrip<SetStartingTyres>(new SetStartingTyres(2, ETyreType.Soft), m_f1);
			Assert.Equal((2, ETyreType.Soft), (tyres.DriverIndex, tyres.TyreType));
			var purchase = RoundTrip<PurchaseBoosts>(new PurchaseBoosts(G2, 7), m_f1);
			Assert.Equal((G2, 7), (purchase.StoreEntryGuid, purchase.PurchaseIndex));
			RoundTrip<ForfeitRace>(new ForfeitRace(), m_f1); RoundTrip<DebugMakeThisFinalLap>(new DebugMakeThisFinalLap(), m_f1);
			// Debug messages go through the same factory as gameplay ones, with a single field
			// each.
			Assert.Equal(1, RoundTrip<DebugEndMatch>(new DebugEndMatch(1), m_f1).WinningTeam);
			Assert.Equal(9, RoundTrip<DebugCarBreakdown>(new DebugCarBreakdown(9), m_f1).CarIndex);
		}

		[Fact]
		public void RaceFlowMessages_RoundTrip()
		{
			// Only three components are set; the rest keep their defaults, and comparing the whole
			// loadout checks that those defaults survive too.
			var loadout = new TeamLoadoutData
			{
				m_driver1Component = new CardIdentifier { Id = G1, Level = 3 },
				m_engineComponent = new CardIdentifier { Id = G2, Level = 7 },
				m_gearboxComponent = new CardIdentifier { Id = G3, Level = 255 },
			};
			// The name has a non-ASCII character and the social id 123456789012 is above 2^32
			// (4294967296), so both a text encoding and a 64-bit id are exercised.
			var rival = new PlayerMatchmakingData("Zoë Rival", 123456789012L, 42, loadout);
			// The track GUID goes in as a string and is compared as a Guid after reading.
			var ready = RoundTrip<RaceReady>(new RaceReady(G4.ToString(), 12, 1, 3, rival), m_f1);
			Assert.Equal((G4, 12, 1, 3), (ready.TrackGUID, ready.LapCount, ready.PlayerTeamIndex, ready.RivalTeamIndex));
			Assert.Equal((rival.Name, rival.SocialID, rival.FlagCount), (ready.Rival.Name, ready.Rival.SocialID, ready.Rival.FlagCount));
			Assert.Equal(loadout, ready.Rival.Loadout);

			Assert.Equal(3, RoundTrip<RaceCountDown>(new RaceCountDown(3), m_f1).Count);
			RoundTrip<RaceStarted>(new RaceStarted(), m_f1);
			Assert.Equal(1, RoundTrip<RaceFinished>(new RaceFinished(1), m_f1).Winner);
			Assert.Equal(RaceMode.QualifyingEndCountdown, RoundTrip<RaceModeSync>(new RaceModeSync(RaceMode.QualifyingEndCountdown), m_f1).Current);

			var lap = RoundTrip<CarFinishedLap>(new CarFinishedLap(4, 83.25f), m_f1);
			Assert.Equal((4, 83.25f), (lap.m_carIndex, lap.LapTime));
			var sector = RoundTrip<CarFinishedSector>(new CarFinishedSector(5, 2, 1, 145.5f), m_f1);
			Assert.Equal((5, 2, 1, 145.5f), (sector.CarIndex, sector.Lap, sector.Sector, sector.RaceTime));
			var tyres = RoundTrip<TyresChangeStart>(new TyresChangeStart(2, ETyreType.Wet), m_f1);
			Assert.Equal((2, ETyreType.Wet), (tyres.m_carIndex, tyres.TyreType));
			var forecast = new[] { WeatherType.Sunny, WeatherType.Cloudy, WeatherType.HeavyRain };
			var temps = new byte[] { 21, 19, 15 };
			var weather = RoundTrip<WeatherUpdate>(new WeatherUpdate(123.5f, forecast, temps), m_f1);
			Assert.Equal(123.5f, weather.NextChangeTime);
			Assert.Equal(forecast, weather.Forecast);
			Assert.Equal(temps, weather.TemperatureForecast);

			RoundTrip<PlayerSwappedForBot>(new PlayerSwappedForBot(), m_f1);

			var bought = RoundTrip<BoostPurchased>(new BoostPurchased(G1.ToString(), G2.ToString(), 3, 200), m_f1);
			// The currency type is not a constructor argument, yet it reads back as
			// "hardCurrency".
			Assert.Equal((G1, G2, 3, 200, "hardCurrency"), (bought.StoreEntryId, bought.BoostId, bought.BoostAmount, bought.Currency, bought.CurrencyType));

			// The null secondary colour reads back as Guid.Empty, while the livery id that is set
			// makes HasLivery true.
			var livery = RoundTrip<UpdateTeamLivery>(new UpdateTeamLivery(2, G1.ToString(), G2.ToString(), null, G4.ToString()), m_f1);
			Assert.Equal((2, G1, G2, Guid.Empty, G4), (livery.TeamIndex, livery.Livery, livery.ColourPrimary, livery.ColourSecondary, livery.ColourTertiary));
			Assert.True(livery.HasLivery);

			// Both slots filled, then only the second (exercises each mask bit on its own).
			var both = new[] { new BoostRaceData { Guid = G3.ToString(), IsActive = true }, new BoostRaceData { Guid = G4.ToString(), IsActive = true } };
			Assert.Equal(new[] { G3, G4 }, RoundTrip<UpdateOpponentBoosts>(new UpdateOpponentBoosts(both), m_f1).BoostGuids);
			var second = new[] { new BoostRaceData { Guid = G3.ToString(), IsActive = false }, new BoostRaceData { Guid = G4.ToString(), IsActive = true } };
			// An inactive boost comes back as Guid.Empty rather than its own GUID.
			Assert.Equal(new[] { Guid.Empty, G4 }, RoundTrip<UpdateOpponentBoosts>(new UpdateOpponentBoosts(second), m_f1).BoostGuids);
		}

		[Fact]
		public void RaceTicks_RoundTrip()
		{
			// Cars sit at indices 0, 2 and 5, and the values reach range ends: NextSpan negative
			// and short.MaxValue, ElapsedSectors 0 and 255, TyreCondition 0 and 127.
			var cars = new[]
			{
				new CarTickFast { index = 0, Yaw = 0.1f, TyreCondition = 127, NextSpan = 1234, WorldPosX = -850.3f, WorldPosY = 899.9f,
					VelocityX = 390.1f, VelocityY = -12.34f, ElapsedSectors = 17, CurrentTyres = ETyreType.Wet, NextTyres = ETyreType.Soft,
					DrivingStyle = EDrivingStyle.Attack, PitState = EPitState.Repairing, RetiredState = ERetiredState.RemovedFromTrack,
					Braking = true, Skidding = true, ComponentBreakdown = false, FinishedRace = true, RaceRank = 1 },
				new CarTickFast { index = 2, Yaw = 3.3f, TyreCondition = 0, NextSpan = -123, WorldPosX = 0f, WorldPosY = -412.77f,
					VelocityX = -399.5f, VelocityY = 0.01f, ElapsedSectors = 0, CurrentTyres = ETyreType.None, NextTyres = ETyreType.Hard,
					DrivingStyle = EDrivingStyle.None, PitState = EPitState.None, RetiredState = ERetiredState.None,
					Braking = false, Skidding = false, ComponentBreakdown = true, FinishedRace = false, RaceRank = 5 },
				new CarTickFast { index = 5, Yaw = 6.1f, TyreCondition = 64, NextSpan = short.MaxValue, WorldPosX = 123.456f, WorldPosY = 0.02f,
					VelocityX = 0f, VelocityY = 255.5f, ElapsedSectors = 255, CurrentTyres = ETyreType.Hard, NextTyres = ETyreType.Wet,
					DrivingStyle = EDrivingStyle.Conserve, PitState = EPitState.TyreChange, RetiredState = ERetiredState.Crashed,
					Braking = true, Skidding = false, ComponentBreakdown = true, FinishedRace = true, RaceRank = 6 },
			};
			var fast = RoundTrip<RaceTickFast>(new RaceTickFast(cars, 1234.5f), m_f1);
			Assert.Equal(1234.5f, fast.RaceTime);
			// Indices 0, 2 and 5 set bits 1 + 4 + 32 = 37, which is 0b100101.
			Assert.Equal(0b100101u, fast.carIndiciesMask);
			Assert.Equal(cars.Length, fast.TickUpdates.Length);
			for (int i = 0; i < cars.Length; i++)
			{
				CarTickFast e = cars[i], a = fast.TickUpdates[i];
				// Position, velocity and yaw are compared within tolerances rather than exactly,
				// so they may come back rounded by up to 0.03, 0.02 and 0.025.
				Assert.Equal(e.WorldPosX, a.WorldPosX, 0.03);
				Assert.Equal(e.WorldPosY, a.WorldPosY, 0.03);
				Assert.Equal(e.VelocityX, a.VelocityX, 0.02);
				Assert.Equal(e.VelocityY, a.VelocityY, 0.02);
				Assert.Equal(e.Yaw, a.Yaw, 0.025);
				Assert.Equal((e.index, e.TyreCondition, e.Skidding, e.NextSpan, e.ElapsedSectors, e.RaceRank),
					(a.index, a.TyreCondition, a.Skidding, a.NextSpan, a.ElapsedSectors, a.RaceRank));
				Assert.Equal((e.CurrentTyres, e.NextTyres, e.DrivingStyle, e.PitState, e.RetiredState),
					(a.CurrentTyres, a.NextTyres, a.DrivingStyle, a.PitState, a.RetiredState));
				// Braking is not on the wire, so only the two race-status bits are compared.
				Assert.Equal((e.ComponentBreakdown, e.FinishedRace), (a.ComponentBreakdown, a.FinishedRace));
			}

			// Fuel covers 65535 and 0, and GapTime includes a negative value.
			var slowCars = new[]
			{
				new CarTickSlow { Index = 0, Fuel = 65535, GapTime = 0f },
				new CarTickSlow { Index = 2, Fuel = 1234, GapTime = -3.5f },
				new CarTickSlow { Index = 5, Fuel = 0, GapTime = 12.25f },
			};
			var slow = RoundTrip<RaceTickSlow>(new RaceTickSlow(80, 24, slowCars), m_f1);
			// The slow tick builds the same 0b100101 mask from indices 0, 2 and 5.
			Assert.Equal((80, 24, 0b100101u), (slow.TrackWetness, slow.Temperature, slow.carIndicesMask));
			Assert.Equal(slowCars.Length, slow.CarUpdates.Length);
			for (int i = 0; i < slowCars.Length; i++)
			{
				Assert.Equal((slowCars[i].Index, slowCars[i].Fuel, slowCars[i].GapTime),
					(slow.CarUpdates[i].Index, slow.CarUpdates[i].Fuel, slow.CarUpdates[i].GapTime));
			}
		}

		[Fact]
		public void BaseMessages_RoundTrip()
		{
			// Base messages have their own factory, separate from the F1 one.
			var factory = new UDPBaseMessageFactory();
			RoundTrip<UDPBasePingMessage>(new UDPBasePingMessage(), factory); RoundTrip<UDPBaseMakeConnectionMessage>(new UDPBaseMakeConnectionMessage(), factory);

			var redirect = RoundTrip<UDPBaseRedirectMessage>(new UDPBaseRedirectMessage(513, 7, "SERVER01", 33), factory);
			// The rate is compared as 33u because newMillisecondSendRate is unsigned.
			Assert.Equal((513, 7, "SERVER01", 33u), (redirect.playerId, redirect.instanceId, redirect.serverId, redirect.newMillisecondSendRate));

			var rate = RoundTrip<UDPBaseAdjustRateMessage>(new UDPBaseAdjustRateMessage(33, 250, 10000), factory);
			Assert.Equal((33u, 250u, 10000u), (rate.newSendRateInMilliseconds, rate.newRetryDelayInMilliseconds, rate.newTimeoutDelayInMilliseconds));
		}

		[Fact]
		public void Header_ProofMatchesHandComputedAes_AndHeaderRoundTrips()
		{
			// serverId is static and shared by all sessions; the proof IV built below is made from
			// these same characters.
			SessionInfo.serverId = "SERVER01".ToCharArray();
			const string secret = "6f9619ff-8b86-d011-b42d-00c04fc964ff";
			// The expected header below shows where these end up: remoteSequenceNumber becomes
			// ackSequence (41), localSequenceHistory becomes ackHistory (0xA5), and the first
			// header gets sequence 1.
			var session = new SessionInfo(ProtocolIds.F1, 2, 7, 1) { remoteSequenceNumber = 41, localSequenceHistory = 0xA5u };
			session.SetSecret(secret);
			var msg = new SetPitState(1, ETyreType.Soft);
			msg.CreateHeader(session);
			ZalnoviaUDPProtocolHeader header = msg.Header;
			byte[] iv = new byte[16];
			// The 16-byte IV is the eight ASCII bytes of the server id written twice, at offsets 0
			// and 8.
			Encoding.ASCII.GetBytes("SERVER01").CopyTo(iv, 0); Encoding.ASCII.GetBytes("SERVER01").CopyTo(iv, 8);
			// The key is the secret's ASCII without dashes: 36 characters minus 4 dashes leaves 32
			// bytes, an AES-256 key.
			byte[] key = Encoding.ASCII.GetBytes(secret.Replace("-", ""));
			byte[] expectedProof;
			using (Aes aes = Aes.Create())
			{
				aes.Key = key;
				// The 4-byte sequence is padded with PKCS7 to one 16-byte block, so the proof is
				// exactly one block long.
				expectedProof = aes.EncryptCbc(BitConverter.GetBytes(header.sequence), iv, PaddingMode.PKCS7);
			}
			Assert.Equal(16, expectedProof.Length);
			Assert.Equal(expectedProof, header.proof);
			Assert.Equal(((byte)2, (byte)2, (byte)F1MessageTypes.SetPitState, (ushort)1, (byte)7, 1u, 41u, 0xA5u),
				(header.protocolId, header.version, header.messageType, header.playerId, header.sessionID, header.sequence, header.ackSequence, header.ackHistory));
			Assert.Equal("SERVER01", new string(header.serverId));

			var writer = new AndroidByteWriter(new byte[2048], 0);
			header.Serialize(writer);
			// 42 bytes in all: three single bytes, a 2-byte player id, 8 server-id characters, a
			// 1-byte session id, three 4-byte counters and the 16-byte proof.
			Assert.Equal(1 + 1 + 1 + 2 + 8 + 1 + 4 + 4 + 4 + 16, writer.Count);
			var reader = new ByteArrayReader(); reader.SetBytes(writer.Data, writer.Count);
			var read = new ZalnoviaUDPProtocolHeader();
			read.DeSerialize(reader);
			Assert.Equal((header.protocolId, header.version, header.messageType, header.playerId, header.sessionID, header.sequence, header.ackSequence, header.ackHistory),
				(read.protocolId, read.version, read.messageType, read.playerId, read.sessionID, read.sequence, read.ackSequence, read.ackHistory));
			Assert.Equal(header.serverId, read.serverId);
			Assert.Equal(header.proof, read.proof);

			// No secret (null or empty): the proof is sixteen zero bytes.
			foreach (string noSecret in new[] { null, "" })
			{
				// A new session on each pass, so the secret from the first pass cannot leak into
				// the second.
				var plain = new SessionInfo(ProtocolIds.F1, 2, 7, 1);
				plain.SetSecret(noSecret);
				var unsigned = new SetPitState(1, ETyreType.Soft);
				unsigned.CreateHeader(plain);
				Assert.Equal(new byte[16], unsigned.Header.proof);
			}
		}
	}
}
