/*
 * Reliable message holding the time of the next weather change plus a three-step forecast of
 * weather types and temperatures. The constructor rejects arrays of any other length so that
 * Serialize, which loops over the arrays, and Deserialize, which reads three of each, agree on the
 * layout: a float, three weather bytes, three temperature bytes.
 */
using System;
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages
{
    public class WeatherUpdate : UDPReliableMessageBase
    {

        /// <summary>
        /// Fixes both forecast arrays at three entries; changing it changes the wire size.
        /// </summary>
        private const int k_ForecastLength = 3;
        public float NextChangeTime;
        public WeatherType[] Forecast;
        public byte[] TemperatureForecast;

        public WeatherUpdate(float nextChangeTime, WeatherType[] forecast, byte[] temperatureForecast)
        {
            NextChangeTime = nextChangeTime;

            // Checked before Forecast is assigned, so a wrong length throws without storing the
            // array.
            if (forecast.Length != k_ForecastLength)
            {
                throw new ArgumentException($"Forecast must have length {k_ForecastLength}");
            }

            Forecast = forecast;
            
            if (temperatureForecast.Length != k_ForecastLength)
            {
                throw new ArgumentException($"Temperature forecast must have length {k_ForecastLength}");
            }

            TemperatureForecast = temperatureForecast;
        }

        public WeatherUpdate(ByteArrayReader reader)
        {
            Deserialize(reader);
        }

        public override int GetProtocolId()
        {
            return (int) Zalnovia.Core.UDP.ProtocolIds.F1;
        }

        public override int GetMessagePayloadType()
        {
            return (int)F1MessageTypes.ScheduleWeatherChange;
        }

        public override void Serialize(ByteWriter writer)
        {
            writer.Write(NextChangeTime);
            for (int i = 0; i < Forecast.Length; i++)
            {
                // Each weather type is narrowed to a byte, so its enum values must fit in 0 to
                // 255.
                writer.Write((byte)Forecast[i]);
            }
            
            for (int i = 0; i < TemperatureForecast.Length; i++)
            {
                writer.Write(TemperatureForecast[i]);
            }
        }

        public override void Deserialize(ByteArrayReader reader)
        {
            NextChangeTime = reader.ReadFloat();

            Forecast = new WeatherType[k_ForecastLength];
            for (byte i = 0; i < k_ForecastLength; i++)
            {
                Forecast[i] = (WeatherType)reader.ReadByte();
            }
            
            TemperatureForecast = new byte[k_ForecastLength];
            for (byte i = 0; i < k_ForecastLength; i++)
            {
                TemperatureForecast[i] = reader.ReadByte();
            }
        }

        public override string ToString()
        {
            return $"Next change at {NextChangeTime} Forecast: {string.Join(", ", Forecast)}  {string.Join("'C, ", TemperatureForecast)}";
        }

        public override int GetMessageSizeBytes()
        {
            // Four bytes of float plus one byte per weather entry and one per temperature: 4 + 6 =
            // 10 bytes.
            return sizeof(float) + (2 * k_ForecastLength);
        }
    }
}
