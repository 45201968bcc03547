/*
 * Holds the stats a team brings to a race. ComponentStats and DriverStats each sum their stats
 * into a PowerLevel, and CarStats adds up six components and two drivers. MinLoadout and
 * MaxLoadout both go through uniform, which gives every stat one value.
 */
using System;

namespace QuaroLia
{
    /// <summary>
    /// A car component's stats; each stat runs from 0 to k_maxStat, as CarComponentValues' inputs.
    /// </summary>
    [Serializable]
    public struct ComponentStats
    {
        /// <summary>
        /// Upper bound for each stat; MaxLoadout sets every component stat to it.
        /// </summary>
        public const int k_maxStat = 400;

        public int Power;
        public int Aero;
        public int Grip;
        public int Reliability;
        /// <summary>
        /// Seconds this component adds to a pit stop.
        /// </summary>
        public float PitStopTime;

        /// <summary>
        /// The sum of the four stats, so at most 4 × 400 = 1600 per component.
        /// </summary>
        public int PowerLevel => Power + Aero + Grip + Reliability;
    }

    /// <summary>
    /// A driver's stats; each stat runs from 0 to k_maxStat.
    /// </summary>
    [Serializable]
    public struct DriverStats
    {
        public const int k_maxStat = 400;

        public int Overtaking;
        public int Blocking;
        public int Smoothness;
        public int FuelUse;
        public int TyreUse;
        public int WetnessAbility;

        /// <summary>
        /// The sum of six stats, so at most 6 × 400 = 2400 per driver.
        /// </summary>
        public int PowerLevel => Overtaking + Blocking + Smoothness + FuelUse + TyreUse + WetnessAbility;
    }

    /// <summary>
    /// What a team brings to a race: six components shared by its two cars, and two drivers.
    /// </summary>
    [Serializable]
    public class CarStats
    {
        public ComponentStats m_brakes;
        public ComponentStats m_engine;
        public ComponentStats m_gearbox;
        public ComponentStats m_rearWing;
        public ComponentStats m_frontWing;
        public ComponentStats m_suspension;
        public DriverStats m_driver1;
        public DriverStats m_driver2;

        public int GetCarPowerLevel()
        {
            // For MaxLoadout this is six components at 1600 each, or 9600; for MinLoadout it is 0.
            return m_brakes.PowerLevel + m_engine.PowerLevel + m_gearbox.PowerLevel + m_rearWing.PowerLevel + m_frontWing.PowerLevel + m_suspension.PowerLevel;
        }

        public int GetDriver1PowerLevel()
        {
            return m_driver1.PowerLevel;
        }

        public int GetDriver2PowerLevel()
        {
            return m_driver2.PowerLevel;
        }

        public int GetPowerLevel()
        {
            // For MaxLoadout: 9600 + 2400 + 2400 = 14400.
            return GetCarPowerLevel() + GetDriver1PowerLevel() + GetDriver2PowerLevel();
        }

        public static CarStats MinLoadout()
        {
            return uniform(0, 4.0f);
        }

        public static CarStats MaxLoadout()
        {
            return uniform(ComponentStats.k_maxStat, 2.0f);
        }

        private static CarStats uniform(int stat, float pitStopTime)
        {
            // The total pit stop time is split evenly across the six components, so each adds 4/6
            // ≈ 0.667 s for MinLoadout and 2/6 ≈ 0.333 s for MaxLoadout.
            var component = new ComponentStats { Power = stat, Aero = stat, Grip = stat, Reliability = stat, PitStopTime = pitStopTime / 6f };
            var driver = new DriverStats { Overtaking = stat, Blocking = stat, Smoothness = stat, FuelUse = stat, TyreUse = stat, WetnessAbility = stat };
            // ComponentStats and DriverStats are structs, so each field holds its own copy;
            // changing one component later leaves the others unchanged.
            return new CarStats
            {
                m_brakes = component, m_engine = component, m_gearbox = component, m_rearWing = component,
                m_frontWing = component, m_suspension = component, m_driver1 = driver, m_driver2 = driver
            };
        }
    }
}
