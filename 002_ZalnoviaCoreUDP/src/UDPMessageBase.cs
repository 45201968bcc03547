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
			this.header.sequence = session.GetAndIncrementLocalSequence();
			this.header.ackSequence = session.remoteSequenceNumber;
			this.header.ackHistory = session.localSequenceHistory;

			if (session.secret != "" && session.secret != null && RequiresProofOfIdentity())
			{
				byte[] keyString = Encoding.ASCII.GetBytes(session.secret.Replace("-", ""));

				byte[] headerBytes = Encoding.ASCII.GetBytes(SessionInfo.serverId);
				byte[] fullHeader = new byte[16];
				Array.Copy(headerBytes, fullHeader, headerBytes.Length);
				Array.Copy(headerBytes, 0, fullHeader, 8, headerBytes.Length);
				this.header.proof = AESCrypto.AES_Encrypt(BitConverter.GetBytes(this.header.sequence), keyString, fullHeader);
			}
			else
			{
				this.header.proof = new byte[16];
			}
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
