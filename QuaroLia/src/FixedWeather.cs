/*
 * Holds the weather at one chosen type for the whole session. Init maps that type to a single
 * weather factor, fills every slot of the factor array with it, then sets track wetness and the
 * qualifying weather to match.
 */
using QuaroLia.Helpers;

namespace QuaroLia
{
	public class FixedWeather : Weather
	{
        WeatherType m_weatherType;

        public FixedWeather(WeatherType weatherType)
        {
            m_weatherType = weatherType;
        }

		public override void Init(System.Random rnd)
		{
			base.Init(rnd);
            
            float weatherValue = 0.0f;
            switch(m_weatherType)
            {
                case WeatherType.Sunny:
                    weatherValue = MinWeatherFactor;
                    break;
                case WeatherType.PartlyCloudy:
                    weatherValue = 29f;
                    break;
                case WeatherType.Cloudy:
                    weatherValue = 49f;
                    break;
                case WeatherType.LightRain:
                    weatherValue = 74f;
                    break;
                case WeatherType.HeavyRain:
                    weatherValue = MaxWeatherFactor;
                    break;
                // Any type outside these five throws instead of leaving the factor at its starting
                // 0.
                default:
                    throw new System.ArgumentOutOfRangeException();
            }

			// set up weather array
			for (int i = 0; i < m_weatherFactors.Length; ++i)
			{
                m_weatherFactors[i] = weatherValue;
			}

            // Advance(0) runs before GetWeather reads the current weather, and the track starts
            // fully wet only if that weather is rainy.
            Advance(0);
            m_trackWetness = GetWeather().IsRainy() ? 1.0f : 0.0f;
			QualifyingWeather = m_weatherType;
		}
	}
}
