/*
 * Tests ServerSessionMessageHandler's reliability and proof checks. One test uses real UDP
 * loopback sockets, and the others feed hand-built datagrams straight to a handler. session()
 * builds handlers with identical settings and a chosen secret. datagram() serializes a queued
 * message into a ReceivedPacket, optionally re-signed for another server id. The tests cover
 * resending a lost reliable message, refusing a foreign secret or server proof, and delivering a
 * repeated datagram once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;
using Zalnovia.Core.UDP;

namespace QuaroLia.Tests
{
	public class SessionMessageHandlerTests
	{
		/// <summary>
		/// A minimal reliable message that carries one uint, 4 bytes.
		/// </summary>
		private class TestMessage : UDPReliableMessageBase
		{
			public uint value;
			public override int GetProtocolId() { return (int)ProtocolIds.F1; }
			public override int GetMessagePayloadType() { return 1; }
			public override int GetMessageSizeBytes() { return sizeof(uint); }
			public override void Serialize(ByteWriter writer) { writer.Write(value); }
			public override void Deserialize(ByteArrayReader reader) { value = reader.ReadUInt32(); }
		}

		/// <summary>
		/// Ignores the message type and always builds a TestMessage, since only that type is sent.
		/// </summary>
		private class TestFactory : UDPMessageFactory
		{
			public int GetProtocolVersion() { return 1; }
			public UDPMessageBase DeserializeMessage(int messageType, ByteArrayReader reader)
			{
				TestMessage message = new TestMessage();
				message.Deserialize(reader);
				return message;
			}
		}

		/// <summary>
		/// Exposes one session so UDPConnectionManager routes traffic to it; every other member
		/// does nothing.
		/// </summary>
		private class Instance : ISimulationInstance
		{
			private ISessionMessageHandler[] m_sessions;
			public Instance(ISessionMessageHandler session) { m_sessions = new[] { session }; }
			public string ServiceToken { get; set; }
			public void Init() { }
			public void Start() { }
			public void Stop() { }
			public void Abort() { }
			public void UpdateTick() { }
			public IList<ISessionMessageHandler> GetSessions() { return m_sessions; }
			public SimulationInstanceState GetState() { return SimulationInstanceState.Running; }
			public int GetUpdateFrequencyInMilliseconds() { return 10; }
			public void SetId(byte id) { }
			public byte GetId() { return 0; }
		}

		/// <summary>
		/// Both ends share this secret; secrets made from a fresh Guid differ from it.
		/// </summary>
		private static readonly string s_secret = Guid.NewGuid().ToString();

		public SessionMessageHandlerTests()
		{
			// serverId is static and is set before each test, so proofs are made with this id
			// unless datagram overrides it.
			SessionInfo.serverId = "SERVER01".ToCharArray();
		}

		private static ServerSessionMessageHandler session(string secret)
		{
			SessionInfo info = new SessionInfo(ProtocolIds.F1, 1, 7, 3);
			info.SetSecret(secret);
			// A short retry timeout, so the lost message is resent well within the 3 s loop.
			info.retryTimeout = 50;
			return new ServerSessionMessageHandler(info, new TestFactory());
		}

		/// <summary>
		/// The first (and only) message sender has queued, as a received datagram; with serverId,
		/// as sent by that server, its proof made with that id.
		/// </summary>
		private static ReceivedPacket datagram(ServerSessionMessageHandler sender, string serverId = null)
		{
			sender.QueueSendMessage(new TestMessage { value = 42 });
			UDPMessageBase message = sender.GetMessagesToSend()[0];
			if (serverId != null)
			{
				message.Header.serverId = serverId.ToCharArray();
				// The proof is recomputed so it is valid for the other server id; only the server
				// id differs from what the receiver expects.
				message.Header.proof = UDPMessageBase.CreateProof(message.Header.sequence, sender.GetSessionInfo().secret, message.Header.serverId);
			}
			ByteWriter writer = new ByteWriter();
			message.SerializeHeader(writer);
			message.Serialize(writer);
			return new ReceivedPacket(writer.Data, writer.Count, new IPEndPoint(IPAddress.Loopback, 9));
		}

		[Fact]
		public void LostReliableMessageIsResentAndItsHandleConfirmed()
		{
			ServerSessionMessageHandler client = session(s_secret);
			ServerSessionMessageHandler server = session(s_secret);
			UDPConnectionManager clientManager = new UDPConnectionManager();
			UDPConnectionManager serverManager = new UDPConnectionManager();
			try
			{
				clientManager.Init(0, ProtocolIds.F1);
				serverManager.Init(0, ProtocolIds.F1);
				clientManager.RegisterInstance(new Instance(client));
				serverManager.RegisterInstance(new Instance(server));
				// Only the client is given an address to send to.
				client.GetSessionInfo().remoteAddress = new IPEndPoint(IPAddress.Loopback, serverManager.Port);

				// The first message is lost and the second delivered; the first is still resent.
				MessageHandle handle = client.QueueSendMessageWithHandle(new TestMessage { value = 41 });
				Stopwatch watch = Stopwatch.StartNew();
				// Taking the message for sending without putting it on the wire is how the loss is
				// simulated.
				client.GetMessagesToSend(); // taken for sending but lost
				client.QueueSendMessage(new TestMessage { value = 42 });
				List<UDPMessageBase> received = new List<UDPMessageBase>();
				// Each pass sends from the client, lets the server receive and acknowledge, then
				// lets the client take the acknowledgement.
				while (!handle.IsConfirmed && watch.ElapsedMilliseconds < 3000)
				{
					clientManager.Send();
					serverManager.Receive();
					received.AddRange(server.GetReceivedMessages());
					serverManager.Send();
					clientManager.Receive();
					Thread.Sleep(5);
				}

				Assert.True(handle.IsConfirmed);
				// Confirmation cannot come before the retry timeout, because only the resend
				// carries the first message.
				Assert.True(watch.ElapsedMilliseconds >= 50);
				// The delivered message arrives first and the resent one after it.
				Assert.Equal(new uint[] { 42, 41 }, received.Select(message => Assert.IsType<TestMessage>(message).value));
			}
			finally
			{
				clientManager.Stop();
				serverManager.Stop();
			}
		}

		[Fact]
		public void MessageWithAnotherSecretsOrServersProofIsRefused()
		{
			// One packet is signed with another secret; the other has the right secret but a proof
			// for SERVER02.
			foreach (ReceivedPacket packet in new[] { datagram(session(Guid.NewGuid().ToString())), datagram(session(s_secret), "SERVER02") })
			{
				ServerSessionMessageHandler receiver = session(s_secret);
				receiver.RecievePacket(packet);
				Assert.Empty(receiver.GetReceivedMessages());
				// A refused packet also leaves the remote address unset.
				Assert.Null(receiver.GetSessionInfo().remoteAddress);
			}
		}

		[Fact]
		public void DuplicateDatagramIsDeliveredOnce()
		{
			ReceivedPacket packet = datagram(session(s_secret));
			ServerSessionMessageHandler receiver = session(s_secret);
			receiver.RecievePacket(packet);
			// The same bytes twice means the same sequence number twice.
			receiver.RecievePacket(packet);
			Assert.Single(receiver.GetReceivedMessages());
		}
	}
}
