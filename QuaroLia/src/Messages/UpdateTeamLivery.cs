/*
 * Reliable message carrying a team's livery and three colour GUIDs. The constructor turns null or
 * empty strings into Guid.Empty and parses the rest, and the wire form is the team index as one
 * byte followed by all four GUIDs, written and read unconditionally.
 */
using System;
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages
{
    public class UpdateTeamLivery : UDPReliableMessageBase
    {

        /// <summary>
        /// Held as int but sent as a single byte, so only 0 to 255 survive a round trip.
        /// </summary>
        public int TeamIndex;

        public Guid Livery;
        public Guid ColourPrimary;
        public Guid ColourSecondary;
        public Guid ColourTertiary;

        public UpdateTeamLivery(int teamIndex, string livery, string primary, string secondary, string tertiary)
        {
            TeamIndex = teamIndex;

            // A non-empty string that is not a valid GUID makes new Guid throw FormatException.
            Livery = string.IsNullOrEmpty(livery) ? Guid.Empty : new Guid(livery);
            ColourPrimary = string.IsNullOrEmpty(primary) ? Guid.Empty : new Guid(primary);
            ColourSecondary = string.IsNullOrEmpty(secondary) ? Guid.Empty : new Guid(secondary);
            ColourTertiary = string.IsNullOrEmpty(tertiary) ? Guid.Empty : new Guid(tertiary);
        }

        public UpdateTeamLivery(ByteArrayReader reader)
        {
            Deserialize(reader);
        }

        /// <summary>
        /// A null or empty livery string maps to Guid.Empty, so HasLivery is false for it.
        /// </summary>
        public bool HasLivery => Livery != Guid.Empty;
        
        public override int GetProtocolId()
        {
            return (int) Zalnovia.Core.UDP.ProtocolIds.F1;
        }
        
        public override int GetMessagePayloadType()
        {
            return (int)F1MessageTypes.UpdateTeamLivery;
        }
        
        public override void Serialize(ByteWriter writer)
        {
            writer.Write((byte)TeamIndex);
            
            writer.Write(Livery);
            writer.Write(ColourPrimary);
            writer.Write(ColourSecondary);
            writer.Write(ColourTertiary);
        }
        
        public override void Deserialize(ByteArrayReader reader)
        {
            TeamIndex = reader.ReadByte();
            
            Livery = new Guid(reader.ReadBytes(16));
            ColourPrimary = new Guid(reader.ReadBytes(16));
            ColourSecondary = new Guid(reader.ReadBytes(16));
            ColourTertiary = new Guid(reader.ReadBytes(16));
        }
        

        public override int GetMessageSizeBytes()
        {
            // One team byte plus four 16-byte GUIDs: 65 bytes.
            return 1 + 4*(16);
        }
    }
}
