/*
 * Reliable UDPBase message carrying a player id, an instance id, a server id and a new send
 * interval. The payload is a 2-byte player id, a 1-byte instance id, a fixed-width ASCII server id
 * of ServerIdLength bytes and a 4-byte rate. Serialize, Deserialize and GetMessageSizeBytes all
 * use this same layout.
 */
using System.Text;

namespace Zalnovia.Core.UDP
{
    public class UDPBaseRedirectMessage : UDPBaseReliableMessageBase
    {
        public ushort playerId;
        public byte instanceId;
        public string serverId;
        public uint newMillisecondSendRate;

        private const int serverIdLength = ZalnoviaUDPProtocolHeader.ServerIdLength;

        public UDPBaseRedirectMessage(ByteArrayReader reader) {
            Deserialize(reader);
        }
        /// <summary>
        /// The int arguments are cast without checks, so 70000 becomes player id 4464 and 300
        /// becomes instance id 44.
        /// </summary>
        public UDPBaseRedirectMessage(int playerId, int instanceId, string serverId, uint millisecondSendRate) {
            this.playerId = (ushort)playerId;
            this.instanceId = (byte)instanceId;
            this.serverId = serverId;
            this.newMillisecondSendRate = millisecondSendRate;
        }

        public override int GetMessagePayloadType() {
            return (int)UDPBaseMessageTypes.Redirect;
        }

        public override void Serialize(ByteWriter writer) {
            writer.Write(playerId);
            writer.Write(instanceId);
            writer.WriteFixed(serverId, serverIdLength, Encoding.ASCII);
            writer.Write(newMillisecondSendRate);
        }

        public override void Deserialize(ByteArrayReader reader)
        {
            playerId = reader.ReadUInt16();
            instanceId = reader.ReadByte();
            serverId = reader.ReadString(serverIdLength);
            newMillisecondSendRate = reader.ReadUInt32();
        }

        public override int GetMessageSizeBytes()
        {
            return sizeof(ushort) + sizeof(byte) + serverIdLength + sizeof(uint);
        }
    }
}
