/*
 * Tests drive the client helpers as the game client drives them: a matchmaking awaiter fed through
 * the local server link, a console redirector whose lines are caught from Debug.Log, and the two
 * serialization binders that rename types between the server's and the client's assemblies.
 * captureLog swaps Debug.Output for a string writer and restores both Debug.Output and Console.Out
 * afterwards, because the redirector replaces Console.Out. Sharing the ProcessWideState collection
 * keeps these tests from running in parallel with the other test classes that change the same
 * statics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using QuaroLia.Messages;
using UnityEngine;
using UnityEngineNetStandard;
using Xunit;

namespace QuaroLia.Tests
{
	/// <summary>
	/// The client's helpers, each driven as the game client drives it.
	/// </summary>
	[Collection(nameof(ProcessWideState))]
	public class ClientHelperTests
	{
		private const string k_netStandard = "QuaroLiaNetStandard, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null";

		/// <summary>
		/// The lines Debug.Log writes while the action runs; Console.Out is put back after it.
		/// </summary>
		private static string[] captureLog(Action action)
		{
			TextWriter output = Debug.Output, console = Console.Out;
			var log = new StringWriter();
			// Debug.Output is set to a synchronized wrapper over the string writer, so everything
			// the action logs lands in one string.
			Debug.Output = TextWriter.Synchronized(log);
			try
			{
				action();
			}
			finally
			{
				// Both writers are put back in finally, so a failing action does not leave later
				// tests logging into this capture or the redirector.
				Debug.Output = output;
				Console.SetOut(console);
			}
			// Splitting on both '\r' and '\n' with empty entries removed turns "\r\n" endings into
			// a single break, so only the non-empty lines are returned.
			return log.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
		}

		[Fact]
		public void MatchmakingAwaiter_SucceedsOnRaceReadyAndIgnoresOtherMessages()
		{
			var awaiter = new MatchmakingAwaiter();
			var networking = new ClientToLocalServerNetworking(null);
			networking.AddClient(awaiter);

			// The local link cannot rebuild a redirect, so it is handed over directly.
			awaiter.HandleNetworkMessage(new MatchmakeRedirect());
			Assert.Equal(MatchmakingAwaiter.MatchmakingState.Waiting, awaiter.m_state);

			// RaceStarted is routed through the link like a real message; the awaiter only logs it
			// as unhandled and stays Waiting.
			string[] log = captureLog(() => networking.SendMessageToClient(new RaceStarted(), 0));
			Assert.Contains(log, line => line.Contains("unhandled message type") && line.Contains(nameof(F1MessageTypes.RaceStarted)));
			Assert.Equal(MatchmakingAwaiter.MatchmakingState.Waiting, awaiter.m_state);
			Assert.Null(awaiter.GetRaceReady());

			var track = Guid.NewGuid();
			var rival = new PlayerMatchmakingData("Rival", 42, 7, default);
			networking.SendMessageToClient(new RaceReady(track.ToString(), 5, 0, 1, rival), 0);
			Assert.Equal(MatchmakingAwaiter.MatchmakingState.Success, awaiter.m_state);
			RaceReady kept = awaiter.GetRaceReady();
			Assert.Equal((track, (byte)5, 0, 1), (kept.TrackGUID, kept.LapCount, kept.PlayerTeamIndex, kept.RivalTeamIndex));
			Assert.Equal(("Rival", 42L, 7), (kept.Rival.Name, kept.Rival.SocialID, kept.Rival.FlagCount));
		}

		[Fact]
		public void ConsoleRedirector_LogsEachCompletedLineWithThePrefix()
		{
			string[] log = captureLog(() =>
			{
				UnitySystemConsoleRedirector.Redirect("[client] ");
				Console.Write("lap ");
				Console.Write('3');
				// This char-array overload writes " of" (offset 0, count 3). The pieces stay
				// buffered until WriteLine, so one prefixed line comes out per completed line, not
				// per write.
				Console.Write(new[] { ' ', 'o', 'f' }, 0, 3);
				Console.WriteLine(" 5");
				Console.WriteLine("pit");
			});
			Assert.Equal(new[] { "[client] lap 3 of 5", "[client] pit" }, log);
		}

		private class Sent
		{
			/// <summary>
			/// The fields are typed object, so TypeNameHandling.Auto writes a $type name for each
			/// value, and those names go through the binder.
			/// </summary>
			public object Weather, Spans, Points;
		}

#pragma warning disable CS0618 // Newtonsoft takes a SerializationBinder through its obsolete Binder property
		/// <summary>
		/// Full assembly format is set so that written type names carry the version, culture and
		/// key, as in k_netStandard.
		/// </summary>
		private static JsonSerializerSettings settings(SerializationBinder binder) => new JsonSerializerSettings
		{
			TypeNameHandling = TypeNameHandling.Auto, TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Full, Binder = binder
		};
#pragma warning restore CS0618

		[Fact]
		public void Binders_NameTypesForTheOtherSideAndReadNamesBackAsLocalTypes()
		{
			var server = new QuaroLiaDLLBinder();
			var client = new QuaroLiaNetStandardDLLBinder();
			var point = new AITrackPoint { Position = new HVector3(1f, 2f, 3f), Type = AITrackPoint.EType.Grid1 };
			var span = new Span(new HVector3(0f, 0f, 0f), new HVector3(4f, 0f, 0f), 0.5f, 3, 4, 0.25f);
			var sent = new Sent { Weather = new DryThenWetWeather(), Spans = new List<Span> { span }, Points = new List<AITrackPoint> { point } };

			// The server names QuaroLia types under the client's assembly, and the client reads
			// them back as its own; then the same the other way round.
			string json = JsonConvert.SerializeObject(sent, settings(server));
			Assert.Contains($"\"QuaroLia.DryThenWetWeather, {k_netStandard}\"", json);
			Sent received = JsonConvert.DeserializeObject<Sent>(json, settings(client));
			// A second trip in the opposite direction: the client writes the JSON and the server
			// reads it back.
			Sent returned = JsonConvert.DeserializeObject<Sent>(JsonConvert.SerializeObject(received, settings(client)), settings(server));
			foreach (Sent copy in new[] { received, returned })
			{
				Assert.IsType<DryThenWetWeather>(copy.Weather);
				Span copied = Assert.Single(Assert.IsType<List<Span>>(copy.Spans));
				Assert.Equal((3, 4, 0.25f, 4f), (copied.TrackPoint0, copied.TrackPoint1, copied.TrackPointLerp, copied.Right.x));
				Assert.Equal(AITrackPoint.EType.Grid1, Assert.Single(Assert.IsType<List<AITrackPoint>>(copy.Points)).Type);
			}

			// The list names the NetStandard side writes, whose generic argument names its own
			// assembly, and the client's UnityEngineNetStandard names, map to the local types.
			const string list = "System.Collections.Generic.List`1[[QuaroLia.{0}, {1}]]";
			// The formatted name is "System.Collections.Generic.List`1[[QuaroLia.Span, " followed
			// by k_netStandard and "]]", with "mscorlib" passed as the assembly name.
			Assert.Equal(typeof(List<Span>), server.BindToType("mscorlib", string.Format(list, "Span", k_netStandard)));
			Assert.Equal(typeof(List<AITrackPoint>), server.BindToType("mscorlib", string.Format(list, "AITrackPoint", k_netStandard)));
			Assert.Equal(typeof(List<Span>), client.BindToType("mscorlib", string.Format(list, "Span", k_netStandard)));
			Assert.Equal(typeof(List<AITrackPoint>), client.BindToType("mscorlib", string.Format(list, "AITrackPoint", k_netStandard)));
			// A UnityEngineNetStandard name must also resolve to the client's local HVector2.
			Assert.Equal(typeof(HVector2), client.BindToType("UnityEngineNetStandard, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null", "UnityEngineNetStandard.HVector2"));
		}
	}
}
