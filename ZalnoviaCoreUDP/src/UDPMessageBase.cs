/*
 * Base for every UDP message: a subclass supplies its protocol id, payload type, size and payload
 * serialization, and this class builds, serializes and reads the shared header. CreateHeader fills
 * the header from a SessionInfo, takes the next local sequence and copies the session's ack state
 * into it. It adds an AES proof when the session has a secret and the message asks for one.
 */
using System;
using System.Text;

namespace Zalnovia.Core.UDP
{
    public abstract class UDPMessageBase : ICloneable {

        private ZalnoviaUDPProtocolHeader header;

        public enum UDPMessageBaseType
        {
            Unreliable,
            Reliable,
        }

        public abstract UDPMessageBaseType GetUDPMessageType();

        public abstract bool ShouldRetry ();

        public abstract bool RequiresProofOfIdentity();

        public ZalnoviaUDPProtocolHeader Header
        {
            get
            {
                return this.header;
            }
            set
            {
                this.header = value;
            }
        }

        public abstract int GetMessagePayloadType ();

        public abstract int GetProtocolId();

        public abstract int GetMessageSizeBytes();

		public virtual void CreateHeader (SessionInfo session) {
			this.header = new ZalnoviaUDPProtocolHeader();
			this.header.protocolId = (byte)GetProtocolId();
			this.header.version = session.version;
			this.header.messageType = (byte)GetMessagePayloadType();
			this.header.playerId = session.playerId;
			this.header.serverId = SessionInfo.serverId;
			this.header.sessionID = session.sessionID;
			// Each call uses up a sequence number, so building a header twice for one send skips a
			// number.
			this.header.sequence = session.GetAndIncrementLocalSequence();
			// Acks ride on every outgoing header: the newest remote sequence plus the history bits
			// for the older ones.
			this.header.ackSequence = session.remoteSequenceNumber;
			this.header.ackHistory = session.localSequenceHistory;

			if (session.secret != "" && session.secret != null && RequiresProofOfIdentity())
			{
				this.header.proof = CreateProof(this.header.sequence, session.secret, SessionInfo.serverId);
			}
			else
			{
				// Without a secret, or for messages that need no proof, the field is ProofLength
				// zero bytes.
				this.header.proof = new byte[ZalnoviaUDPProtocolHeader.ProofLength];
			}
		}

		/// <summary>
		/// The proof of identity a header carries: the sequence encrypted with the secret (dashes
		/// removed) as key and the server id, placed at bytes 0 and 8, as iv.
		/// </summary>
		public static byte[] CreateProof(uint sequence, string secret, char[] serverId)
		{
			byte[] key = Encoding.ASCII.GetBytes(secret.Replace("-", ""));

			byte[] serverIdBytes = Encoding.ASCII.GetBytes(serverId);
			byte[] iv = new byte[16];
			Array.Copy(serverIdBytes, iv, serverIdBytes.Length);
			// Bytes 8 onward get a second copy, which fits the 16-byte iv only for server ids of
			// at most 8 bytes; a longer id makes Array.Copy throw.
			Array.Copy(serverIdBytes, 0, iv, 8, serverIdBytes.Length);
			return AESCrypto.AES_Encrypt(BitConverter.GetBytes(sequence), key, iv);
		}

        public abstract void Serialize (ByteWriter writer);

        public abstract void Deserialize (ByteArrayReader reader);

        public object Clone() {
            return this.MemberwiseClone();
        }

        public void SerializeHeader (ByteWriter writer) {
            this.header.Serialize(writer);
        }

        public void DeserializeHeader (ByteArrayReader reader)
        {
            this.header.DeSerialize(reader);
        }
    }
}
