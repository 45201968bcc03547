/*
 * Simulates race weather from a looping schedule of 50 random factors, each held for a time slot
 * of randomly varied length. Init must run first: it stores the random source, draws the schedule
 * and the qualifying conditions, calls Advance(0) and sets the starting wetness. Advance moves a
 * scaled clock through the slots and interpolates the current factor and temperature, while
 * weather types read a slot's raw factor. UpdateWetness drifts the track wetness, and the rain
 * forecast picks tyres.
 */
using System;
using UnityEngine;
using UnityEngineNetStandard;
using Newtonsoft.Json;

namespace QuaroLia
{
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class Weather
    {
        /// <summary>
        /// A higher factor gives a rainier weather type and a cooler temperature.
        /// </summary>
        [JsonProperty] [Header("Weather")] public float MinWeatherFactor;
        [JsonProperty] public float MaxWeatherFactor = 100f;
        /// <summary>
        /// Mean slot length in clock units. Each slot's length varies within FrequencyVariation of
        /// it, so Frequency must exceed FrequencyVariation or the Advance loop never ends.
        /// </summary>
        [JsonProperty] public float Frequency = 60f;
        /// <summary>
        /// Scales elapsed time in Advance; the time-to-weather methods divide by it to return
        /// unscaled time.
        /// </summary>
        [JsonProperty] public float RateOfChange = 1f;
        [JsonProperty] public float FrequencyVariation;
        [JsonProperty] public const float k_minWeather = 0f;
        [JsonProperty] public const float k_maxWeather = 100f;
        [JsonProperty] public const float k_minTemperature = 0f;
        [JsonProperty] public const float k_maxTemperature = 50f;
        /// <summary>
        /// Exclusive upper bounds for GetWeatherTypeForFactor; k_factorCloudy also marks the start
        /// of rain for IsRaining.
        /// </summary>
        [JsonProperty] public const float k_factorSunny = 20f;
        [JsonProperty] public const float k_factorPartlyCloudy = 30f;
        [JsonProperty] public const float k_factorCloudy = 50f;
        [JsonProperty] public const float k_factorLightRain = 75f;
        /// <summary>
        /// Temperature falls as the factor rises: MaxTemperature at MinWeatherFactor and
        /// MinTemperature at MaxWeatherFactor.
        /// </summary>
        [JsonProperty] [Header("Temperature")] public float MinTemperature = 5f;
        [JsonProperty] public float MaxTemperature = 35f;
        [JsonProperty] private float m_currentTime;
        [JsonProperty] protected float m_currentFrequency;
        [JsonProperty] private int m_factorIndex;
        [JsonProperty] protected float[] m_weatherFactors;
        private System.Random m_rnd;

        // Fraction of track which is wet
        [JsonProperty] [NonSerialized]
        public float m_trackWetness;

        private int[] TemperatureForecast;

        public int CurrentWeatherIndex => m_factorIndex;

        /// <summary>
        /// The raw factor of the current slot; weather type, IsRaining and the wetness rates use
        /// it, not CurrentFactor.
        /// </summary>
        public float PrevFactor { get; private set; }

        public float CurrentFactor { get; private set; }
        public float NextFactor { get; private set; }

        /// <summary>
        /// Drawn apart from the schedule, so qualifying conditions need not match the first race
        /// slot.
        /// </summary>
        public float QualifyingTemperature { get; private set; }
        public WeatherType QualifyingWeather { get; protected set; }

        public AITrackWetness QualifyingWetness => QualifyingWeather.IsRainy() ? AITrackWetness.Wet : AITrackWetness.Dry;

        public float CurrentTemperature { get; private set; }
        public float CurrentTemperatureNormalisedToGlobal { get; private set; }
        public float CurrentWeatherFactorNormalised { get; private set; }

        // Base rate per second at which the track gets wetter or drier
        private const float k_baseWetnessRate = 0.015f;

        // The up-to-date info about wetness
        public AITrackWetness Wetness => WetnessToEnum(m_trackWetness);

        /// <summary>
        /// For example, 0.6 gives Wet, exactly 0.5 gives Damp, and 0 or below gives Dry.
        /// </summary>
        public static AITrackWetness WetnessToEnum(float wetness) {
            if(wetness > 0.5f)
                return AITrackWetness.Wet;
            if(wetness > 0f)
                return AITrackWetness.Damp;
            return AITrackWetness.Dry;
        }

        private float RandomRange(float min, float max) {
            return HMathf.Lerp(min, max, (float)m_rnd.NextDouble());
        }

        public WeatherType RandomWeather() {
            return GetWeatherTypeForFactor(RandomRange(MinWeatherFactor, MaxWeatherFactor));
        }

        /// <summary>
        /// Draws happen in a fixed order (slot length, 50 factors, qualifying factor), so a seeded
        /// source repeats the setup. m_rnd is set first because RandomRange reads it.
        /// </summary>
        public virtual void Init(System.Random rnd) {
            m_rnd = rnd;
            m_currentTime = 0;
            m_currentFrequency = RandomRange(Frequency - FrequencyVariation, Frequency + FrequencyVariation);
            m_factorIndex = 0;
            m_weatherFactors = new float[50];
            for (int i = 0; i < m_weatherFactors.Length; i++) {
                m_weatherFactors[i] = RandomRange(MinWeatherFactor, MaxWeatherFactor);
            }

            // Determine the qualifying weather and temperature from an initial random factor.
            float initialFactor = RandomRange(MinWeatherFactor, MaxWeatherFactor);
            QualifyingWeather = GetWeatherTypeForFactor(initialFactor);
            var initialNormalised = normaliseFactor(initialFactor);

            QualifyingTemperature = getTemperatureFromNormalisedFactor(initialNormalised);

            Advance(0);

            // Comes after Advance(0) because IsRaining reads PrevFactor: a rainy first slot starts
            // the track fully wet.
            m_trackWetness = IsRaining ? 1f : 0f;
        }

        /// <summary>
        /// Example with Frequency 60, no variation and RateOfChange 1: from clock 0, a dt of 130
        /// crosses two slots, leaving the clock at 10 and the index two slots ahead.
        /// </summary>
        public void Advance(float dt) {
            m_currentTime += dt * RateOfChange;
            while (m_currentTime >= m_currentFrequency) {
                m_currentTime -= m_currentFrequency;
                m_currentFrequency = RandomRange(Frequency - FrequencyVariation, Frequency + FrequencyVariation);
                m_factorIndex++;
                if (m_factorIndex >= m_weatherFactors.Length) {
                    m_factorIndex = 0;
                }
            }
            PrevFactor = GetFactor(0);
            NextFactor = GetFactor(1);
            // RateOfChange is already in the time step. Example: time 30, period 60 gives halfway
            // between the two factors.
            CurrentFactor = HMathf.Lerp(PrevFactor, NextFactor, HMathf.Clamp01(m_currentTime / m_currentFrequency));
            CurrentWeatherFactorNormalised = HMathf.InverseLerp(MinWeatherFactor, MaxWeatherFactor, CurrentFactor);
            // With the default ranges, a current factor of 50 normalises to 0.5 and gives a
            // temperature of 20.
            CurrentTemperature = getTemperatureFromNormalisedFactor(CurrentWeatherFactorNormalised);
            CurrentTemperatureNormalisedToGlobal = HMathf.InverseLerp(k_minTemperature, k_maxTemperature, CurrentTemperature);
        }

        /// <summary>
        /// Adds the current slot's rule rate times 0.015 per second, then clamps to [0,1]; for
        /// example, rate 2 over 10 seconds adds 0.3.
        /// </summary>
        public void UpdateWetness(float deltaTime, GameRules Rules) {
            switch(GetWeather(0)) {
                case WeatherType.Sunny:
                    m_trackWetness += Rules.SunnyWetnessRate * k_baseWetnessRate * deltaTime;
                    break;
                case WeatherType.PartlyCloudy:
                    m_trackWetness += Rules.PartlyCloudyWetnessRate * k_baseWetnessRate * deltaTime;
                    break;
                case WeatherType.Cloudy:
                    m_trackWetness += Rules.CloudyWetnessRate * k_baseWetnessRate * deltaTime;
                    break;
                case WeatherType.LightRain:
                    m_trackWetness += Rules.LightRainWetnessRate * k_baseWetnessRate * deltaTime;
                    break;
                case WeatherType.HeavyRain:
                    m_trackWetness += Rules.HeavyRainWetnessRate * k_baseWetnessRate * deltaTime;
                    break;
            }
            m_trackWetness = HMathf.Clamp01(m_trackWetness);
        }

        private float GetFactor(int weatherIndex) {
            // A lookahead past the end of the table wraps to its start, as Advance does.
            return m_weatherFactors[(m_factorIndex + weatherIndex) % m_weatherFactors.Length];
        }

        private float normaliseFactor(float factor) => HMathf.InverseLerp(MinWeatherFactor, MaxWeatherFactor, factor);

        private float getTemperatureFromNormalisedFactor(float factorNormalised) => HMathf.Lerp(MinTemperature, MaxTemperature, 1f - factorNormalised);
        
        public float GetTemperature(int weatherIndex) {
            var factorRaw = GetFactor(weatherIndex);
            var factorNormalised = normaliseFactor(factorRaw);
            return getTemperatureFromNormalisedFactor(factorNormalised);
        }

        /// <summary>
        /// Never returns None; 20 is PartlyCloudy because the bounds are exclusive, and 60 is
        /// LightRain.
        /// </summary>
        private WeatherType GetWeatherTypeForFactor(float factor) {
            if (factor < k_factorSunny) {
                return WeatherType.Sunny;
            }

            if (factor < k_factorPartlyCloudy) {
                return WeatherType.PartlyCloudy;
            }

            if (factor < k_factorCloudy) {
                return WeatherType.Cloudy;
            }

            if (factor < k_factorLightRain) {
                return WeatherType.LightRain;
            }

            return WeatherType.HeavyRain;
        }

        /// <summary>
        /// Uses CurrentFactor; with MaxWeatherFactor 100, a factor of 25 gives 0.75.
        /// </summary>
        public float GetGloomFactor() {
            return 1f - CurrentFactor / MaxWeatherFactor;
        }

        /// <summary>
        /// True for factors of 50 or more, which is exactly the LightRain and HeavyRain range.
        /// </summary>
        public bool IsRaining => PrevFactor >= k_factorCloudy;

        /// <summary>
        /// The share of the factor range at or above 50, as a percentage: a range of 0-100 gives 50
        /// and 0-80 gives 37.5. Results are clamped to 0-100.
        /// </summary>
        public float PercentageChanceOfRain => HMathf.Clamp(k_maxWeather * (MaxWeatherFactor - k_factorCloudy) / (MaxWeatherFactor - MinWeatherFactor), 0f, k_maxWeather);


        /// <summary>
        /// Both overloads read a raw slot factor, so the weather type changes in steps at slot
        /// boundaries.
        /// </summary>
        public WeatherType GetWeather() {
            return GetWeatherTypeForFactor(PrevFactor);
        }

        public WeatherType GetWeather(int weatherIndex = 0) {
            return GetWeatherTypeForFactor(GetFactor(weatherIndex));
        }

        /// <summary>
        /// For example, slot 60, clock 45 and RateOfChange 1.5 give 10.
        /// </summary>
        public float GetTimeToNextWeather() {
            return (m_currentFrequency - m_currentTime) / RateOfChange;
        }

        public float GetTimeToNextWeatherNormalised() {
            return 1f - (m_currentTime / m_currentFrequency);
        }

        /// <summary>
        /// Looks only one slot ahead: it returns 0 while the current slot is rainy, the time left
        /// in the slot if the next one is rainy, and float.MaxValue otherwise.
        /// </summary>
        public float GetTimeToNextRain() {
            var prevWeather = GetWeather(0);
            if(prevWeather.IsRainy())
                return 0;

            var nextWeather = GetWeather(1);
            if(nextWeather.IsRainy())
                return (m_currentFrequency - m_currentTime) / RateOfChange;
            
            return float.MaxValue;
        }

        public bool ShouldCarUseWetTyres(ServerCar car) {
            var timeToNextRain = GetTimeToNextRain();
            // Chooses wet tyres when rain is falling now or arrives within one of the car's best
            // qualifying laps.
            return HMathf.Approximately(timeToNextRain, 0f) || timeToNextRain < car.BestQualifyingLapTime;
        }

        public ETyreType ChooseBestTyresForWeather(ServerCar car, bool randomiseDryTyres) {
            if(ShouldCarUseWetTyres(car))
                return ETyreType.Wet;
            else if(randomiseDryTyres) {
                // Yields 0 to 15, so Hard comes up 7 times in 16; this draws from ServerRace.Rnd,
                // not from this class's own source.
                var rand = ServerRace.Rnd.Next(0, 16);
                if(rand > 8)
                    return ETyreType.Hard;
            }
            return ETyreType.Soft;
        }
    }
}
