/*
 * Holds serializable settings for car component stats, each a MappedValue that pairs an Input span
 * with an Output span.
 */
using System;
using UnityEngine;
using UnityEngineNetStandard;

namespace QuaroLia
{
    [Serializable]
    public class CarComponentValues
    {
        /// <summary>
        /// Input runs from 0 to 400 and Output from 0.8 to 1; Acceleration and Deceleration below
        /// repeat exactly this pair.
        /// </summary>
        public MappedValue TopSpeed = new MappedValue()
        {
            Input = new HVector2(0, 400f),
            Output = new HVector2(0.8f, 1f),
        };

        public MappedValue Acceleration = new MappedValue()
        {
            Input = new HVector2(0, 400f),
            Output = new HVector2(0.8f, 1),
        };

        public MappedValue Deceleration = new MappedValue()
        {
            Input = new HVector2(0, 400f),
            Output = new HVector2(0.8f, 1),
        };

        /// <summary>
        /// This is the only stat whose Input span ends at 30 rather than 400.
        /// </summary>
        public MappedValue FuelEfficiency = new MappedValue()
        {
            Input = new HVector2(0, 30f),
            Output = new HVector2(0.8f, 1),
        };

        /// <summary>
        /// All three corner stats share a narrower Output span, 0.9 to 1, than the other stats.
        /// </summary>
        public MappedValue LowSpeedCorner = new MappedValue()
        {
            Input = new HVector2(0, 400f),
            Output = new HVector2(0.9f, 1),
        };

        public MappedValue MediumSpeedCorner = new MappedValue()
        {
            Input = new HVector2(0, 400f),
            Output = new HVector2(0.9f, 1),
        };

        public MappedValue HighSpeedCorner = new MappedValue()
        {
            Input = new HVector2(0, 400f),
            Output = new HVector2(0.9f, 1),
        };
    }
}
