/*
 * Serializable value sets: one float for each corner or straight category for aerodynamics, and
 * one for each listed kph band.
 */
using System;
using UnityEngine;

namespace QuaroLia
{
    [Serializable]
    public struct AerodynamicsValue
    {
        public float TightCorners;
        public float Corners;
        public float Neutral;
        public float Straights;
        public float LongStraights;
    }

    [Serializable]
    public struct KphValue
    {
        public float Kph_100;
        public float Kph_200;
        public float Kph_300;
        public float Kph_400;
    }
}
