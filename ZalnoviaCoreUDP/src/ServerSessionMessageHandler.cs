using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Zalnovia.Core.UDP
{
	/// <summary>
	/// One session's messages: queues sends (resending reliable ones until acked), validates and
	/// de-duplicates what arrives, and applies the base commands itself.
	/// </summary>
	public class ServerSessionMessageHandler : ISessionMessageHandler
	{
		/// <summary>
		/// How many recently received sequences are remembered to drop duplicates.
		/// </summary>
		private const int RecentSequenceCount = 256;

		private SessionInfo m_sessionInfo;
		private UDPMessageFactory m_factory;
		private Queue<KeyValuePair<UDPMessageBase, MessageHandle>> m_toSend = new Queue<KeyValuePair<UDPMessageBase, MessageHandle>>();
		/// <summary>
		/// Handles of reliable messages in flight, by the sequence they last went out under.
		/// </summary>
		private Dictionary<uint, MessageHandle> m_handles = new Dictionary<uint, MessageHandle>();
		private List<UDPMessageBase> m_received = new List<UDPMessageBase>();
		private HashSet<uint> m_recentSequences = new HashSet<uint>();
		private Queue<uint> m_recentOrder = new Queue<uint>();
		/// <summary>
		/// A reliable message arrived since we last sent, so its ack should go out soon.
		/// </summary>
		private bool m_ackPending;

		public ServerSessionMessageHandler(SessionInfo sessionInfo, UDPMessageFactory factory)
		{
			m_sessionInfo = sessionInfo;
			m_factory = factory;
		}

		public bool ShouldUnregister
		{
			get;
			set;
		}

		public SessionInfo GetSessionInfo()
		{
			return m_sessionInfo;
		}

		private static long now()
		{
			return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		}

		private bool isForceDisconnected()
		{
			return m_sessionInfo.GetState() == SessionInfo.SessionConnectionState.ForceDisconnected;
		}

		/// <summary>
		/// Queues a clone of message, so one message can go to several sessions. False when the
		/// session was force disconnected.
		/// </summary>
		public bool QueueSendMessage(UDPMessageBase message)
		{
			return queue(message, null);
		}

		/// <summary>
		/// As QueueSendMessage; the handle is confirmed when the other side acks the message, so
		/// only a reliable message's handle ever is, and never one for a force disconnected session.
		/// </summary>
		public MessageHandle QueueSendMessageWithHandle(UDPMessageBase message)
		{
			MessageHandle handle = new MessageHandle();
			queue(message, handle);
			return handle;
		}

		private bool queue(UDPMessageBase message, MessageHandle handle)
		{
			if (isForceDisconnected())
			{
				return false;
			}
			m_toSend.Enqueue(new KeyValuePair<UDPMessageBase, MessageHandle>((UDPMessageBase)message.Clone(), handle));
			return true;
		}

		/// <summary>
		/// Reliable messages unacked for retryTimeout (resent under a new sequence), then the
		/// queued ones; with neither, a ping when an ack is owed or the link has been idle for a
		/// quarter of timeoutMilliseconds.
		/// </summary>
		public IList<UDPMessageBase> GetMessagesToSend()
		{
			List<UDPMessageBase> messages = new List<UDPMessageBase>();
			if (isForceDisconnected())
			{
				return messages;
			}
			long time = now();

			List<SentMessage> due = new List<SentMessage>();
			foreach (SentMessage sent in m_sessionInfo.sentMessages.Values)
			{
				if (time - sent.timeSent >= m_sessionInfo.retryTimeout)
				{
					due.Add(sent);
				}
			}
			foreach (SentMessage sent in due)
			{
				uint oldSequence = sent.message.Header.sequence;
				m_sessionInfo.sentMessages.Remove(oldSequence);
				MessageHandle handle;
				m_handles.Remove(oldSequence, out handle);
				send(time, sent.message, handle, messages);
			}

			while (m_toSend.Count > 0)
			{
				KeyValuePair<UDPMessageBase, MessageHandle> queued = m_toSend.Dequeue();
				send(time, queued.Key, queued.Value, messages);
			}

			if (messages.Count == 0 && (m_ackPending || time - m_sessionInfo.timeLastSent >= m_sessionInfo.timeoutMilliseconds / 4))
			{
				send(time, new UDPBasePingMessage(), null, messages);
			}
			return messages;
		}

		private void send(long time, UDPMessageBase message, MessageHandle handle, List<UDPMessageBase> messages)
		{
			message.CreateHeader(m_sessionInfo);
			m_sessionInfo.TrackSent(time, message);
			if (handle != null && message.ShouldRetry())
			{
				m_handles[message.Header.sequence] = handle;
			}
			messages.Add(message);
			m_ackPending = false;
		}

		public void RecievePacket(ReceivedPacket packet)
		{
			if (isForceDisconnected())
			{
				return;
			}
			ByteArrayReader reader = new ByteArrayReader();
			reader.SetBytes(packet.data, packet.length);
			ZalnoviaUDPProtocolHeader header = new ZalnoviaUDPProtocolHeader();
			UDPMessageBase message;
			try
			{
				header.DeSerialize(reader);
				message = header.protocolId == (byte)ProtocolIds.UDPBase
					? UDPBaseMessageFactory.StaticDeserializeMessage(header.messageType, reader)
					: m_factory.DeserializeMessage(header.messageType, reader);
			}
			catch (IndexOutOfRangeException)
			{
				// A truncated datagram.
				return;
			}
			if (message == null)
			{
				return;
			}
			message.Header = header;
			if (!ValidateMessage(message) || !isNewSequence(header.sequence))
			{
				return;
			}

			m_sessionInfo.remoteAddress = packet.remoteAddress;
			foreach (uint acked in m_sessionInfo.TrackReceive(now(), header))
			{
				MessageHandle handle;
				if (m_handles.Remove(acked, out handle))
				{
					handle.OnConfirmReceived();
				}
			}
			m_ackPending |= message.ShouldRetry();

			if (header.protocolId == (byte)ProtocolIds.UDPBase)
			{
				ProccessBaseCommand(message);
			}
			else
			{
				m_received.Add(message);
			}
		}

		private bool isNewSequence(uint sequence)
		{
			if (!m_recentSequences.Add(sequence))
			{
				return false;
			}
			m_recentOrder.Enqueue(sequence);
			if (m_recentOrder.Count > RecentSequenceCount)
			{
				m_recentSequences.Remove(m_recentOrder.Dequeue());
			}
			return true;
		}

		public IList<UDPMessageBase> GetReceivedMessages()
		{
			List<UDPMessageBase> received = m_received;
			m_received = new List<UDPMessageBase>();
			return received;
		}

		public bool ValidateMessage(UDPMessageBase message)
		{
			ZalnoviaUDPProtocolHeader header = message.Header;
			if (header.protocolId != (byte)ProtocolIds.UDPBase && header.protocolId != (byte)m_sessionInfo.requiredProtocolId)
			{
				return false;
			}
			if (header.sessionID != m_sessionInfo.sessionID)
			{
				return false;
			}
			if (!message.RequiresProofOfIdentity() || string.IsNullOrEmpty(m_sessionInfo.secret))
			{
				return true;
			}
			byte[] expected = UDPMessageBase.CreateProof(header.sequence, m_sessionInfo.secret, SessionInfo.serverId);
			return CryptographicOperations.FixedTimeEquals(header.proof, expected);
		}

		public void ProccessBaseCommand(UDPMessageBase message)
		{
			switch (message.GetMessagePayloadType())
			{
				case (int)UDPBaseMessageTypes.AdjustRateMessage:
					UDPBaseAdjustRateMessage rate = (UDPBaseAdjustRateMessage)message;
					m_sessionInfo.updateFrequencyInMilliseconds = Math.Max(1, (int)rate.newSendRateInMilliseconds);
					m_sessionInfo.retryTimeout = rate.newRetryDelayInMilliseconds;
					m_sessionInfo.timeoutMilliseconds = rate.newTimeoutDelayInMilliseconds;
					m_sessionInfo.lastTimeRateAdjusted = now();
					break;
				case (int)UDPBaseMessageTypes.Redirect:
					UDPBaseRedirectMessage redirect = (UDPBaseRedirectMessage)message;
					m_sessionInfo.playerId = redirect.playerId;
					m_sessionInfo.sessionID = redirect.instanceId;
					SessionInfo.serverId = redirect.serverId.ToCharArray();
					m_sessionInfo.updateFrequencyInMilliseconds = Math.Max(1, (int)redirect.newMillisecondSendRate);
					break;
				case (int)UDPBaseMessageTypes.Close:
				case (int)UDPBaseMessageTypes.ForceQuit:
					m_sessionInfo.ForceDisconnect();
					ShouldUnregister = true;
					break;
				// MakeConnection and Ping only carry sequence and acks, already tracked.
			}
		}
	}
}
