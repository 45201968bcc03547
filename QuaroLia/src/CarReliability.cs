/*
 * Serializable tuning values for car breakdowns, edited in the Unity inspector through the
 * tooltips below.
 */
using System;
using UnityEngine;

namespace QuaroLia
{
    [Serializable]
    public class CarReliability
    {
        /// <summary>
        /// Both chance fields start at default, which is 0 for float, until the inspector or
        /// serialized data sets them.
        /// </summary>
        [Tooltip("Chance that a low reliability car will break down during a lap run with 0 tyres")]
        public float BadCarBreakdownChancePerLap = default;
        [Tooltip("Chance that a high reliability car will break down during a lap run with 0 tyres")]
        public float GoodCarBreakdownChancePerLap = default;
        [Tooltip("Cars will only break down below this tyre condition")]
        public float TyreBreakdownThreshold;
        [Tooltip("Car stats will be multiplied by this value during a breakdown")]
        public float DegradationFactor;
    }
}
