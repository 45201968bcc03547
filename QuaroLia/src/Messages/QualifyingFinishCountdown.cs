/*
 * Unreliable message carrying a 16-bit countdown value and whether the rival is ready, three bytes
 * on the wire.
 */
using System;
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages {
    public class QualifyingFinishCountdown : UDPUnreliableMessageBase {
        public QualifyingFinishCountdown(UInt16 count, bool rivalReady) {
            this.Count = count;
            this.RivalReady = rivalReady;
        }
        /// <summary>
        /// Used by the factory; both fields are filled straight from the reader.
        /// </summary>
        public QualifyingFinishCountdown(ByteArrayReader reader) { Deserialize(reader); }
        public UInt16 Count;
        public bool RivalReady;
        public override int GetProtocolId() {
            return F1UDPMessageFactory.c_ProtocolVersion;
        }
        public override int GetMessagePayloadType() {
            return (int)F1MessageTypes.QualifyingFinishCountdown;
        }
        public override void Serialize(ByteWriter writer) {
            // Count goes first, then RivalReady, and Deserialize reads them in this order.
            writer.Write(Count);
            writer.Write(RivalReady);
        }
        public override void Deserialize(ByteArrayReader reader) {
            Count = reader.ReadUInt16();
            RivalReady = reader.ReadBool();
        }
        public override int GetMessageSizeBytes() {
            // sizeof(bool) is 1 in C#, so this gives 2 + 1 = 3 bytes.
            return sizeof(UInt16) + sizeof(bool);
        }
    }
}
