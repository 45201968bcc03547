/*
 * Unreliable UDPBase message with an empty payload; ShouldRetry is false, so TrackSent never keeps
 * it for resending, and its header proof is zero-filled.
 */
namespace Zalnovia.Core.UDP
{
    public class UDPBasePingMessage : UDPBaseUnreliableMessageBase
    {
        public uint pingNum;
        public UDPBasePingMessage(ByteArrayReader reader)
        {
        }
        public UDPBasePingMessage()
        {
        
        }

        public override int GetMessagePayloadType()
        {
            return (int)UDPBaseMessageTypes.Ping;
        }

        public override void Serialize(ByteWriter writer)
        {
            
        }

        public override void Deserialize(ByteArrayReader reader)
        {
            
        }

        /// <summary>
        /// A size of 0 matches the empty Serialize and Deserialize.
        /// </summary>
        public override int GetMessageSizeBytes()
        {
            return 0;
        }
    }
}
