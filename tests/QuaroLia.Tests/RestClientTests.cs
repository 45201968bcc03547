/*
 * Tests ServerRESTClient against a small HTTP service that runs in the test process on a loopback
 * TCP listener. The service points the static ServerRESTClient.Url at its own port. Each accepted
 * connection reads one request head and body, records the path, takes the next queued answer and
 * waits on that answer's gate. It then replies and reports whether the client closed the
 * connection. Holding a gate closed lets a test act while a request is still pending.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using QuaroLia.Messages;
using Xunit;
using Zalnovia.Core.UDP;

namespace QuaroLia.Tests
{
	/// <summary>
	/// ServerRESTClient against a web service on loopback that answers as each test scripts it.
	/// Run with the live match: both set the static web service address.
	/// </summary>
	[Collection(nameof(ServeTests))]
	public class RestClientTests
	{
		/// <summary>
		/// Each request gets the next scripted status and body once its gate is open; then the
		/// service waits up to 5 s to learn whether the client closed the connection.
		/// </summary>
		private class ScriptedService
		{
			/// <summary>
			/// Port 0 lets the operating system pick a free port, which the constructor reads back
			/// for the address.
			/// </summary>
			private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
			/// <summary>
			/// Connections take answers in queue order as their requests arrive, so a test queues
			/// each answer before making the request it belongs to.
			/// </summary>
			private readonly ConcurrentQueue<(int status, string body, ManualResetEventSlim gate)> m_answers = new ConcurrentQueue<(int, string, ManualResetEventSlim)>();
			/// <summary>
			/// Take or TryTake with a timeout, so a request that never arrives fails the test
			/// instead of hanging it.
			/// </summary>
			public readonly BlockingCollection<string> Paths = new BlockingCollection<string>();
			public readonly BlockingCollection<bool> Closed = new BlockingCollection<bool>();

			public ScriptedService()
			{
				m_listener.Start();
				// Url is static, so this changes the address for every ServerRESTClient in the
				// process.
				ServerRESTClient.Url = "http://127.0.0.1:" + ((IPEndPoint)m_listener.LocalEndpoint).Port;
				new Thread(() =>
				{
					try
					{
						while (true)
						{
							TcpClient client = m_listener.AcceptTcpClient();
							// Each connection has its own thread, so an answer held by a closed
							// gate does not block later requests.
							new Thread(() => serve(client)) { IsBackground = true }.Start();
						}
					}
					catch (Exception e) when (e is SocketException || e is InvalidOperationException)
					{
						// Stopped.
					}
				}) { IsBackground = true }.Start();
			}

			public void Answer(int status, string body, ManualResetEventSlim gate = null)
			{
				m_answers.Enqueue((status, body, gate ?? new ManualResetEventSlim(true)));
			}

			public void Stop()
			{
				m_listener.Stop();
			}

			private void serve(TcpClient client)
			{
				using (client)
				{
					NetworkStream stream = client.GetStream();
					var head = new StringBuilder();
					// The head is read one byte at a time up to the blank line, so no body byte
					// ends up in the head; a connection closed before then is dropped with no path
					// recorded.
					while (!head.ToString().EndsWith("\r\n\r\n"))
					{
						int b = stream.ReadByte();
						if (b < 0)
							return;
						head.Append((char)b);
					}
					// A client that sends this header waits for the interim reply before sending
					// the body, and the body read below would stall without it.
					if (Regex.IsMatch(head.ToString(), "^Expect: 100-continue", RegexOptions.IgnoreCase | RegexOptions.Multiline))
						stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
					// The body is read to its declared length and then ignored, so
					// "Content-Length: 17" gives a 17-byte buffer.
					byte[] body = new byte[int.Parse(Regex.Match(head.ToString(), @"^Content-Length: (\d+)", RegexOptions.IgnoreCase | RegexOptions.Multiline).Groups[1].Value)];
					stream.ReadExactly(body);
					// The request target is the second space-separated token of the request line,
					// for example /service/api/game/startmatch.
					Paths.Add(head.ToString().Split(' ')[1]);

					m_answers.TryDequeue(out var answer);
					// If the gate is never set, the answer goes out after 10 s anyway.
					answer.gate.Wait(10000);
					byte[] reply = Encoding.UTF8.GetBytes(answer.body);
					stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {answer.status} Scripted\r\nContent-Type: application/json\r\nContent-Length: {reply.Length}\r\n\r\n"));
					stream.Write(reply);

					// Read returns 0 on an orderly close, which counts as closed; a byte of data
					// counts as not closed, and so does the timeout, which surfaces as
					// IOException.
					stream.ReadTimeout = 5000;
					try
					{
						Closed.Add(stream.Read(new byte[1], 0, 1) == 0);
					}
					catch (IOException)
					{
						Closed.Add(false);
					}
				}
			}
		}

		private static readonly Guid k_storeEntry = new Guid("a1000000-0000-4000-8000-000000000001");

		[Fact]
		public void AReportIsAcceptedAtOnceAndItsConnectionClosedWhenAnswered()
		{
			var service = new ScriptedService();
			try
			{
				service.Answer(200, "{}");
				var client = new ServerRESTClient("token");
				bool? reported = null;
				client.StartRace(2, (success, response) => reported = success);
				// The report succeeds at once: the callback has run and the client is no longer
				// waiting before the service has even received the request.
				Assert.Equal((true, false), (reported, client.IsWaiting));

				Assert.Equal("/service/api/game/startmatch", service.Paths.Take(new CancellationTokenSource(10000).Token));
				Assert.True(service.Closed.TryTake(out bool closed, 10000));
				Assert.True(closed);
			}
			finally
			{
				service.Stop();
			}
		}

		[Fact]
		public void APurchaseIsAnsweredToItsOwnCallbackAndFailsOnAnAnswerThatIsNoResult()
		{
			var service = new ScriptedService();
			try
			{
				var client = new ServerRESTClient("token");
				var results = new BlockingCollection<(string caller, bool success, IDictionary<string, object> response)>();
				(string caller, bool success, IDictionary<string, object> response) next()
				{
					Assert.True(results.TryTake(out var result, 10000));
					return result;
				}

				// A request made while the purchase is pending is refused, and the purchase's answer
				// still reaches the purchase's callback.
				var gate = new ManualResetEventSlim(false);
				service.Answer(200, "{\"boostId\":\"b\"}", gate);
				// The purchase's gate is still closed, so the purchase stays pending.
				client.PurchaseBoosts(1, k_storeEntry, (success, response) => results.Add(("purchase", success, response)));
				Assert.Equal("/service/api/game/purchaseboosts", service.Paths.Take(new CancellationTokenSource(10000).Token));
				// While the purchase is pending, any other request throws.
				Assert.Throws<Exception>(() => client.StartRace(2, (success, response) => results.Add(("start", success, response))));
				gate.Set();
				var answered = next();
				Assert.Equal(("purchase", true, "b"), (answered.caller, answered.success, (string)answered.response["boostId"]));

				// A body that is not a JSON object, a success status other than 200 with the
				// service's error code, and an empty body each fail the purchase and free the client.
				service.Answer(200, "[1]");
				service.Answer(202, "{\"errorCode\":7,\"error\":\"busy\"}");
				service.Answer(204, "");
				// Each pair gives, in queue order, the expected errorCode (JSON numbers read back
				// as long) and whether an "error" key is present.
				foreach ((long? errorCode, bool error) in new (long?, bool)[] { (null, true), (7, true), (null, false) })
				{
					client.PurchaseBoosts(1, k_storeEntry, (success, response) => results.Add(("purchase", success, response)));
					answered = next();
					Assert.False(answered.success);
					Assert.Equal((errorCode, error), (answered.response.TryGetValue("errorCode", out object code) ? (long?)code : null, answered.response.ContainsKey("error")));
					// Waits until the client is free, because a purchase made while it is still
					// waiting would be refused.
					Assert.True(SpinWait.SpinUntil(() => !client.IsWaiting, 10000));
				}
				// No callback fired more than once.
				Assert.Equal(0, results.Count);
			}
			finally
			{
				service.Stop();
			}
		}

		[Fact]
		public void AMatchThatEndsWhileAPurchaseIsPendingReportsItsResultOnceThePurchaseIsAnswered()
		{
			var service = new ScriptedService();
			try
			{
				F1ServerRaceInitializationObject init = TestRace.NewInit();
				// A live match is what makes the race report to the web service at all.
				init.LiveMatch = true;
				var race = new ServerRace(init);
				race.Init();
				race.ReplaceNetworking(new ClientToLocalServerNetworking(race));
				service.Answer(200, "{}");
				race.ReportMatchStart();
				Assert.Equal("/service/api/game/startmatch", service.Paths.Take(new CancellationTokenSource(10000).Token));

				var gate = new ManualResetEventSlim(false);
				// The unpaid answer is held back so the match can end while the purchase is
				// pending.
				service.Answer(402, "{\"error\":\"unpaid\"}", gate);
				race.ChangeMode(RaceMode.QualifyingEndCountdown);
				race.HandleNetworkMessage(new PurchaseBoosts(k_storeEntry, 0) { Header = new ZalnoviaUDPProtocolHeader { playerId = 1 } });
				Assert.Equal("/service/api/game/purchaseboosts", service.Paths.Take(new CancellationTokenSource(10000).Token));

				// This is the answer the endmatch request will take.
				service.Answer(200, "{}");
				race.Stop();
				gate.Set();
				string path = null;
				// Stop is repeated every 10 ms until endmatch arrives, because it is posted only
				// after the purchase has been answered.
				Assert.True(SpinWait.SpinUntil(() =>
				{
					race.Stop();
					return service.Paths.TryTake(out path, 10);
				}, 10000));
				Assert.Equal("/service/api/game/endmatch", path);
			}
			finally
			{
				service.Stop();
			}
		}
	}
}
