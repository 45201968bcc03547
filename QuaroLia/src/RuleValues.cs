using System;
using UnityEngineNetStandard;

namespace QuaroLia
{
    /// <summary>
    /// One value per tyre compound.
    /// </summary>
    [Serializable]
    public struct TyreValue
    {
        public float Soft;
        public float Hard;
        public float Wet;

        /// <summary>
        /// None gives 0.
        /// </summary>
        public float GetValueForTyreType(ETyreType tyreType)
        {
            switch (tyreType)
            {
                case ETyreType.Soft:
                    return Soft;
                case ETyreType.Hard:
                    return Hard;
                case ETyreType.Wet:
                    return Wet;
            }
            return 0f;
        }
    }

    /// <summary>
    /// One value per driving style.
    /// </summary>
    [Serializable]
    public struct DrivingStyleValue
    {
        public float Conserve;
        public float Neutral;
        public float Attack;

        /// <summary>
        /// None counts as Neutral.
        /// </summary>
        public float GetValueForDrivingStyle(EDrivingStyle drivingStyle)
        {
            switch (drivingStyle)
            {
                case EDrivingStyle.Conserve:
                    return Conserve;
                case EDrivingStyle.Attack:
                    return Attack;
            }
            return Neutral;
        }
    }

    /// <summary>
    /// A range a stat picks from: 0 gives Min, 1 gives Max.
    /// </summary>
    [Serializable]
    public class MinMaxFloat
    {
        public float Min;
        public float Max;

        public MinMaxFloat(float min, float max)
        {
            Min = min;
            Max = max;
        }

        public float Lerp(float t)
        {
            return HMathf.Lerp(Min, Max, t);
        }
    }

    /// <summary>
    /// A MinMaxFloat whose bounds lie in [0, 1]; by default the whole of it.
    /// </summary>
    [Serializable]
    public class MinMax01 : MinMaxFloat
    {
        public MinMax01() : base(0f, 1f)
        {
        }

        public MinMax01(float min, float max) : base(min, max)
        {
        }
    }

    /// <summary>
    /// Maps a stat from the Input range (x to y) onto the Output range (x to y).
    /// </summary>
    [Serializable]
    public class MappedValue
    {
        public HVector2 Input;
        public HVector2 Output;
    }
}
