/*
 * Reliable message that sets up a race: track GUID, lap count, the player's and rival's team
 * indices, then the rival's matchmaking data. That data serializes itself after the fixed 19
 * bytes.
 */
using Zalnovia.Core.UDP;
using System;

namespace QuaroLia.Messages {
    public class RaceReady : UDPReliableMessageBase {

        public RaceReady(string trackGUID, int lapCount, int playerTeamIndex, int rivalTeamIndex, PlayerMatchmakingData rivalInfo) {

            this.PlayerTeamIndex = playerTeamIndex;
            this.RivalTeamIndex = rivalTeamIndex;
            // Guid.Parse throws FormatException if the string is not a GUID.
            TrackGUID = Guid.Parse(trackGUID);
            LapCount = (byte)lapCount;
            Rival = rivalInfo;
        }
        /// <summary>
        /// Leaves Rival at its default and marks the rival team as -1.
        /// </summary>
        public RaceReady(string trackGUID, int lapCount, int playerTeamIndex) {

            this.PlayerTeamIndex = playerTeamIndex;
            this.RivalTeamIndex = -1;
            TrackGUID = Guid.Parse(trackGUID);
            LapCount = (byte)lapCount;
        }
        public RaceReady(ByteArrayReader reader) { Deserialize(reader); }
        public int PlayerTeamIndex;
        public int RivalTeamIndex;

        public Guid TrackGUID;
        public byte LapCount;

        public PlayerMatchmakingData Rival;

        public override int GetProtocolId() {
            return F1UDPMessageFactory.c_ProtocolVersion;
        }
        public override int GetMessagePayloadType() {
            return (int)F1MessageTypes.RaceReady;
        }
        public override void Serialize(ByteWriter writer) {

            writer.Write(TrackGUID);
            writer.Write(LapCount);
            writer.Write((byte)PlayerTeamIndex);
            // Team indices are sent as single bytes, so -1 is written as 255 and read back as 255,
            // not -1.
            writer.Write((byte)RivalTeamIndex);
            Rival.Serialize(writer);
        }
        public override void Deserialize(ByteArrayReader reader) {
            TrackGUID = new Guid( reader.ReadBytes(16) );
            LapCount = reader.ReadByte();
            PlayerTeamIndex = reader.ReadByte();
            RivalTeamIndex = reader.ReadByte();
            Rival = PlayerMatchmakingData.Deserialize(reader);
        }
        public override int GetMessageSizeBytes() {
            // Three index bytes, plus a 16-byte GUID, plus whatever size Rival reports.
            return sizeof(byte) * 3 + 16 + Rival.GetMessageSizeBytes();
        }
    }
}
