/*
 * Tracks one UDP session's sequence and ack state, timing, unacked reliable messages, round-trip
 * estimate and debug counters. CreateHeader draws sequences from GetAndIncrementLocalSequence and
 * copies the ack fields into each outgoing header. TrackSent records each send and keeps reliable
 * messages, while TrackReceive updates the history from each incoming header and releases the
 * messages its acks name. GetState judges the connection from these times, and ForceDisconnect
 * makes both tracking methods do nothing.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Zalnovia.Core.UDP
{
	public class SessionInfo
	{
        public NetworkStats debugStats = new NetworkStats();
        /// <summary>
        /// Gates the sent and lost counters only; totalPacketsRecivied in TrackReceive is counted
        /// either way.
        /// </summary>
        public bool keepDebugStats = true;
		private bool forceDisconnect;
		public ProtocolIds requiredProtocolId;
		public byte version;
		public byte sessionID;
		public ushort playerId;
		/// <summary>
		/// Static, so one value serves every session: CreateHeader copies it into each header and
		/// CreateProof builds the iv from it.
		/// </summary>
		public static char[] serverId;
        public long timeoutMilliseconds = 10000;
		public long connectionStartTime;

		public IPEndPoint remoteAddress;

		/// <summary>
		/// Pending reliable messages keyed by header sequence; TrackReceive removes them when acked
		/// and uses their send time for the round-trip estimate.
		/// </summary>
		public SortedDictionary<uint, SentMessage> sentMessages = new SortedDictionary<uint, SentMessage>();
		public uint localSequenceNumber;
		/// <summary>
		/// Bit k set means remote sequence remoteSequenceNumber - k has arrived, bit 0 being the
		/// newest; outgoing headers carry it as ackHistory.
		/// </summary>
		public uint localSequenceHistory;
		public uint remoteSequenceNumber;
		public uint remoteSequenceHistory;

		public long timeLastReceived = 0;
		public long timeLastUpdateSent = 0;
		public long timeLastSent = 0;

		public long retryTimeout = 1000;
		/// <summary>
		/// Exponential moving average: with alpha 0.1, an old value of 50 and a 100 ms sample, it
		/// becomes 0.1*100 + 0.9*50 = 55.
		/// </summary>
		public float runningExponentialRTT;

		public long lastTimeRateAdjusted = 0;
        public float sendRateAdjustmentCooldown = 10000f;
		public int updateFrequencyInMilliseconds = 33;
		/// <summary>
		/// Derived by integer division: 33 ms reads as 30 per second, and setting 30 stores 33 ms;
		/// zero or negative input is treated as 1, giving 1000 ms.
		/// </summary>
		public int updateRequestPerSecond
		{
			get { return 1000 / updateFrequencyInMilliseconds; }
			set
			{
				updateFrequencyInMilliseconds = 1000 / ((value <= 0) ? 1 : value);
			}
		}
		public int maxUpdateFrequencyInMilliseconds = 33;

		public string secret;

		public SessionInfo(ProtocolIds requiredProtocolId, byte version, byte sessionID, ushort playerId, bool debug = true)
		{
			this.requiredProtocolId = requiredProtocolId;
			this.version = version;
			this.sessionID = sessionID;
			this.playerId = playerId;
			keepDebugStats = debug;
		}

		public void SetSecret(string secret)
		{
			this.secret = secret;
		}

		public enum SessionConnectionState
		{
			Disconnected,
			Waiting,
			Connected,
			ForceDisconnected
		}

		public SessionConnectionState GetState()
		{
			if (forceDisconnect)
			{
				return SessionConnectionState.ForceDisconnected;
			}
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			// Waiting lasts until anything arrives, unless the last send is older than the
			// timeout. With nothing received and a last send 12 s ago under a 10 s timeout, the
			// result is Disconnected, since timeLastReceived is still 0.
			if ((timeLastSent == 0 || timeLastSent + timeoutMilliseconds >= now) && remoteSequenceNumber == 0)
			{
				return SessionConnectionState.Waiting;
			}
			else if (timeLastReceived + timeoutMilliseconds < now)
			{
				return SessionConnectionState.Disconnected;
			}
			else
			{
				return SessionConnectionState.Connected;
			}
		}

		public void TrackSent(long time, UDPMessageBase message)
		{

            if (forceDisconnect) { return; }

			timeLastSent = time;

			if (message.ShouldRetry())
			{
				// SortedDictionary.Add throws on a key already present, so a reliable message's
				// sequence must not still be pending.
				sentMessages.Add(message.Header.sequence, new SentMessage(time, message));
			}

            if(keepDebugStats)
			    debugStats.totalPacketsSent++;
		}

		/// <summary>
		/// Increments before returning, so the first number handed out is 1, and after
		/// uint.MaxValue the next one is 0.
		/// </summary>
		public uint GetAndIncrementLocalSequence()
		{
			if (localSequenceNumber == uint.MaxValue)
			{
				localSequenceNumber = 0;
				return localSequenceNumber;
			}
			else
			{
				localSequenceNumber++;
				return localSequenceNumber;
			}
		}

		public uint[] TrackReceive(long time, ZalnoviaUDPProtocolHeader header)
		{
			List<uint> ack = new List<uint>();

            if (forceDisconnect == false)
            {

                timeLastReceived = time;

                if (connectionStartTime == 0)
                {
                    connectionStartTime = time;
                }

                debugStats.totalPacketsRecivied++;


                // Unsigned subtraction cast to int keeps wraparound in order: remote 4294967295
                // with incoming 2 gives 3, so the packet counts as newer.
                int deltaSqn = (int)(header.sequence - remoteSequenceNumber);
                if (deltaSqn > 0)
                {
                    remoteSequenceNumber = header.sequence; //Update the thing to ack.

                    remoteSequenceHistory = header.ackHistory; //Update the ack.

                    // Sets the top deltaSqn bits; for example, deltaSqn 3 gives 0xE0000000.
                    uint deltaMask = 0xFFFFFFFF ^ (0xFFFFFFFF >> deltaSqn);
                    if (keepDebugStats && header.sequence > 32)
                    {
                        debugStats.totalPacketsLost += (int)(ByteHelpers.Bitcount(deltaMask) - ByteHelpers.Bitcount(remoteSequenceHistory & deltaMask));
                    }

                    // Shifts the old entries along by the gap and marks the new newest sequence at
                    // bit 0.
                    localSequenceHistory <<= deltaSqn;
                    localSequenceHistory |= 1;
                }
                else if (deltaSqn < 0 && deltaSqn > -32)
                {
                    // Late packet: remote 100 with incoming 97 gives deltaSqn -3, which sets bit
                    // 3; duplicates (0) and packets 32 or more behind leave the history as it is.
                    uint deltaMask = (uint)1 << System.Math.Abs(deltaSqn);
                    localSequenceHistory |= deltaMask;
                }

                uint ackOffset = 0;
                if (sentMessages.ContainsKey(header.ackSequence))
                {
                    SentMessage previousMessage = sentMessages[header.ackSequence];
                    uint messageRTT = (uint)(time - previousMessage.timeSent);
                    runningExponentialRTT = debugStats.runningTotalAlpha * messageRTT + (1 - debugStats.runningTotalAlpha) * runningExponentialRTT;
                    ack.Add(header.ackSequence);
                    sentMessages.Remove(header.ackSequence);
                }

                // i runs over bits 0 to 30, because shifting to bit 31 makes it negative and ends
                // the loop; bit k acks sequence ackSequence - k.
                for (int i = 1; i > 0; i <<= 1)
                {
                    if ((i & header.ackHistory) > 0)
                    {
                        if (sentMessages.ContainsKey(header.ackSequence - ackOffset))
                        {
                            SentMessage previousMessage = sentMessages[header.ackSequence - ackOffset];
                            uint messageRTT = (uint)(time - previousMessage.timeSent);
                            runningExponentialRTT = debugStats.runningTotalAlpha * messageRTT + (1 - debugStats.runningTotalAlpha) * runningExponentialRTT;
                            ack.Add(header.ackSequence - ackOffset);
                            sentMessages.Remove(header.ackSequence - ackOffset);
                        }
                    }
                    ackOffset++;
                }
            }
            return ack.ToArray();
		}

        public void ForceDisconnect()
        {
            forceDisconnect = true;
        }

		/// <summary>
		/// Builds a readable report and also stores the computed send and receive rates in
		/// debugStats; remoteAddress must be set, since its Address and Port are read.
		/// </summary>
		public string DebugInfoToString(long time)
		{
			string debug = "";
			debug += "\nState : " + GetState();
			debug += "\nSqn : " + localSequenceNumber;
			debug += "\nAck : " + remoteSequenceNumber;
			debug += "\nHistory : " + Convert.ToString(remoteSequenceHistory, 2);
			debug += "\nSending to : " + remoteAddress.Address +":"+ remoteAddress.Port;
			if(debugStats.totalPacketsSent > 0)
            {
                float requestsperecond = (float)debugStats.totalPacketsSent / ((time - this.connectionStartTime) / 1000f);
                debug += "\nRPS Sent : " + requestsperecond;
                debugStats.sentRequestsPerSecond = requestsperecond;
            }
			if(debugStats.totalPacketsRecivied > 0)
            {
                float requestsperecond = (float)debugStats.totalPacketsRecivied / ((time - this.connectionStartTime) / 1000f);
                debug += "\nRPS Received : " + requestsperecond;
                debugStats.receivedRequestsPerSecond = requestsperecond;
            }
            if(remoteSequenceNumber > 0)
			    debug += "\nPacketLoss : " + ((debugStats.totalPacketsLost / (float)remoteSequenceNumber) * 100) + "%";
			debug += debugStats.ToString();

			return debug;
		}

	}
}
