/*
 * Reliable message with qualifying results: weather and temperature bytes, exactly four
 * alternate-tyre runs of a tyre byte and a float time, then every remaining float as a lap time.
 * The lap count is not sent; the reader works it out from the bytes left.
 */
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages {
    public class QualifyingResults : UDPReliableMessageBase {
        public QualifyingResults(WeatherType weather, byte temperature, float[] laptimes, QualifyingRun[] altTyreRuns) {
            Weather = weather;
            this.Temperature = temperature;
            this.LapTimes = laptimes;
            this.AltTyreRuns = altTyreRuns;
        }
        public QualifyingResults(ByteArrayReader reader) { Deserialize(reader); }
        public WeatherType Weather;
        public byte Temperature;
        public float[] LapTimes;
        /// <summary>
        /// Both constructors replace this array. Serialize writes however many runs it holds, but
        /// Deserialize always reads four, so it must hold exactly four.
        /// </summary>
        public QualifyingRun[] AltTyreRuns = new QualifyingRun[4];
        public override int GetMessagePayloadType() {
            return (int)F1MessageTypes.QualifyingResults;
        }
        public override int GetProtocolId() {
            return F1UDPMessageFactory.c_ProtocolVersion;
        }
        public override void Serialize(ByteWriter writer) {
            writer.Write((byte)Weather);
            writer.Write(Temperature);

            foreach(var run in AltTyreRuns)
            {
                writer.Write((byte)run.Tyres);
                writer.Write(run.Time);
            }

            foreach (var item in LapTimes) {
                writer.Write(item);
            }
        }
        public override void Deserialize(ByteArrayReader reader) {
            Weather = (WeatherType)reader.ReadByte();
            Temperature = reader.ReadByte();

            AltTyreRuns = new QualifyingRun[4];
            for(var i = 0; i < 4; i++)
            {
                ETyreType tyreType = (ETyreType)reader.ReadByte();
                float time = reader.ReadFloat();
                AltTyreRuns[i] = new QualifyingRun(tyreType, time);
            }

            // Integer division of the remaining bytes; for example, 16 bytes left gives 4 laps.
            // This relies on the lap times being the last data in the reader.
            var lapCount = reader.GetBytesLeft() / sizeof(float);
            LapTimes = new float[lapCount];

            for (int i = 0; i < lapCount; i++) {
                LapTimes[i] = reader.ReadFloat();
            }
        }
        public override int GetMessageSizeBytes() {
            // Counts four lap times: 2 + (1 + 4) × 4 + 4 × 4 = 38 bytes.
            return 2 + (sizeof(byte) + sizeof(float)) * 4 + 4 * sizeof(float);
        }
    }
}
