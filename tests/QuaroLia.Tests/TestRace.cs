using System;
using System.Collections.Generic;
using System.Linq;
using QuaroLia.Messages;
using Xunit;
using Zalnovia.Core.UDP;

namespace QuaroLia.Tests
{
	/// <summary>
	/// Tests that touch process-wide state run alone: Console.Out, the UnityEngine stand-in's
	/// Debug.Output, or the static ServerRace.Rnd that every race built replaces and uses.
	/// </summary>
	[CollectionDefinition(nameof(ProcessWideState), DisableParallelization = true)]
	public class ProcessWideState { }

	/// <summary>
	/// A real race on the shipped track, for tests that play the client's part.
	/// </summary>
	internal static class TestRace
	{
		/// <summary>
		/// A fresh offline race setup on Oval Park with the two player teams and no AI teams.
		/// </summary>
		public static F1ServerRaceInitializationObject NewInit()
		{
			TestData.UseShippedJson();
			return QuaroLia.Server.LocalMatch.CreateInit(QuaroLia.Server.LocalMatch.k_trackName, 0);
		}

		/// <summary>
		/// The RaceTickFast messages a client receives from a race in race mode: the race is run
		/// for warmupTicks unseen, then sends one fast tick per tick for count ticks.
		/// </summary>
		public static List<RaceTickFast> RaceStream(int warmupTicks, int count)
		{
			var race = new ServerRace(NewInit());
			race.Init();
			var networking = new ClientToLocalServerNetworking(race);
			var client = new Recorder();
			networking.AddClient(client);
			race.ReplaceNetworking(networking);
			race.ChangeMode(RaceMode.Race);
			for (int i = 0; i < warmupTicks; i++)
			{
				race.m_matchRunner.SimulateRaceTick();
			}
			client.Messages.Clear();
			for (int i = 0; i < count; i++)
			{
				race.m_matchRunner.SimulateRaceTick();
				race.rpcRaceFastTick();
			}
			return client.Messages.OfType<RaceTickFast>().ToList();
		}

		/// <summary>
		/// A client that keeps every message it is sent.
		/// </summary>
		private class Recorder : IClientNetworkReceiver
		{
			public readonly List<UDPMessageBase> Messages = new List<UDPMessageBase>();
			public int PlayerTeamIndex => 0;
			public void HandleNetworkMessage(UDPMessageBase request) => Messages.Add(request);
		}
	}
}
