using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using QuaroLia.Messages;
using QuaroLia.Server;
using QuaroLia.Stubs;
using Xunit;
using Zalnovia.Core.UDP;

namespace QuaroLia.Tests
{
	/// <summary>
	/// Run alone: the match sets process-wide statics (server id, web service address, the
	/// race's random source).
	/// </summary>
	[CollectionDefinition(nameof(ServeTests), DisableParallelization = true)]
	public class ServeTestsCollection
	{
	}

	[Collection(nameof(ServeTests))]
	public class ServeTests
	{
		private const string k_token = "test-token";

		private ServeCommand m_serve;
		private UDPConnectionManager m_clientConnection = new UDPConnectionManager();
		private GameClient[] m_clients;
		private WebService m_service;

		private static int freeTcpPort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// One tick of the server, then of both clients.
		/// </summary>
		private bool step()
		{
			bool running = m_serve.Step();
			m_clientConnection.Receive();
			foreach (GameClient client in m_clients)
			{
				client.UpdateTick();
			}
			m_clientConnection.Send();
			return running;
		}

		/// <summary>
		/// Ticks, with the clients' messages held back unanswered (so they don't ready up), until
		/// done or 10 s.
		/// </summary>
		private void tickHolding(List<UDPMessageBase>[] held, Func<bool> done)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!done() && watch.ElapsedMilliseconds < 10000)
			{
				m_serve.Step();
				m_clientConnection.Receive();
				for (int i = 0; i < m_clients.Length; i++)
				{
					held[i].AddRange(m_clients[i].Session.GetReceivedMessages());
				}
				m_clientConnection.Send();
				Thread.Sleep(2);
			}
		}

		/// <summary>
		/// In the qualifying end countdown, player 1 (given a balance) buys a boost pack, then
		/// player 0 (given none) tries to; then the held messages are answered.
		/// </summary>
		private void purchaseBoosts()
		{
			var held = new[] { new List<UDPMessageBase>(), new List<UDPMessageBase>() };
			m_service.SetBalance(1, 40);
			m_clients[1].Session.QueueSendMessage(new PurchaseBoosts(new Guid(WebService.k_boostPack), 0));
			tickHolding(held, () => held[1].OfType<BoostPurchased>().Any());

			m_clients[0].Session.QueueSendMessage(new PurchaseBoosts(new Guid(WebService.k_singleBoost), 0));
			tickHolding(held, () => m_service.Requests("purchaseboosts").Length == 2);
			// The unpaid answer has gone out; a little longer for the race to take it.
			Stopwatch watch = Stopwatch.StartNew();
			tickHolding(held, () => watch.ElapsedMilliseconds > 200);

			for (int i = 0; i < m_clients.Length; i++)
			{
				held[i].ForEach(m_clients[i].Handle);
			}
		}

		[Fact]
		public void LiveMatchOnLoopbackReportsToTheWebServiceAndSellsOnlyPaidBoosts()
		{
			TestData.UseShippedJson();
			int servicePort = freeTcpPort();
			m_service = new WebService(servicePort, k_token);
			m_serve = new ServeCommand
			{
				Port = 0,
				ServiceUrl = "http://127.0.0.1:" + servicePort,
				Token = k_token,
				JsonFolder = DataService.JSONFolder,
			};
			try
			{
				m_service.Start();
				m_serve.Start();
				ServerRace race = m_serve.Race;
				// Long enough for the purchases; the clients' ready up ends it early.
				race.Rules.QualificationEndCountdown = 30;
				race.Rules.RaceStartCountdown = 1;
				race.RaceTimeScale = 10;
				race.LapCount = 1;
				race.RaceEndMessageTimeout = 0.5f;

				m_clientConnection.Init(0, ProtocolIds.F1);
				IPEndPoint server = new IPEndPoint(IPAddress.Loopback, m_serve.Connection.Port);
				m_clients = new[]
				{
					new GameClient(0, m_serve.Secrets[0], 0, server),
					new GameClient(1, m_serve.Secrets[1], 0, server),
				};
				foreach (GameClient client in m_clients)
				{
					m_clientConnection.RegisterInstance(client);
				}

				Stopwatch watch = Stopwatch.StartNew();
				bool purchased = false;
				bool lateTry = false;
				for (int tick = 0; tick < 20000 && watch.Elapsed.TotalSeconds < 60 && step(); tick++)
				{
					if (!purchased && race.Mode == RaceMode.QualifyingEndCountdown)
					{
						purchased = true;
						purchaseBoosts();
					}
					// Outside the countdown a purchase is refused before it reaches the web service.
					if (!lateTry && race.Mode == RaceMode.Race)
					{
						lateTry = true;
						m_clients[1].Session.QueueSendMessage(new PurchaseBoosts(new Guid(WebService.k_singleBoost), 1));
					}
				}

				Assert.True(purchased);
				Assert.Equal(SimulationInstanceState.Stopping, race.GetState());
				int winner = race.GetWinningTeam();
				Assert.InRange(winner, 0, 1);
				foreach (GameClient client in m_clients)
				{
					Assert.True(client.Finished);
					Assert.Equal(winner, client.Received.OfType<RaceFinished>().Single().Winner);
				}

				// endmatch is posted without waiting for the answer.
				while (m_service.Requests("endmatch").Length == 0 && watch.Elapsed.TotalSeconds < 65)
				{
					Thread.Sleep(10);
				}
				Assert.Single(m_service.Requests("startmatch"));
				JsonElement endMatch = JsonDocument.Parse(m_service.Requests("endmatch").Single()).RootElement;
				Assert.Equal(winner, endMatch.GetProperty("winnerIndex").GetInt32());

				// Unpaid: player 0's boosts unchanged and no BoostPurchased.
				Assert.Equal(1, m_serve.Boosts[0][0].Owned);
				Assert.Empty(m_clients[0].Received.OfType<BoostPurchased>());
				// Paid: the pack of 3 for 25 of the 40.
				Assert.Equal(4, m_serve.Boosts[1][0].Owned);
				Assert.True(lateTry);
				Assert.Equal(2, m_service.Requests("purchaseboosts").Length);
				BoostPurchased bought = m_clients[1].Received.OfType<BoostPurchased>().Single();
				Assert.Equal(new Guid(WebService.k_boostPack), bought.StoreEntryId);
				Assert.Equal(new Guid(WebService.k_boostId), bought.BoostId);
				Assert.Equal(3, bought.BoostAmount);
				Assert.Equal(15, bought.Currency);
			}
			finally
			{
				m_clientConnection.Stop();
				m_serve.Connection?.Stop();
				m_service.Stop();
			}
		}
	}
}
