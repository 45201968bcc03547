using UnityEngineNetStandard;

namespace QuaroLia.Helpers
{
    public static class MathHelpers
    {
        /// <summary>
        /// Drops the height: world x and z become 2D x and y.
        /// </summary>
        public static HVector2 Vector3dTo2d(HVector3 v)
        {
            return new HVector2(v.x, v.z);
        }

        /// <summary>
        /// Wraps value into [0, max), e.g. -1 with max 10 gives 9.
        /// </summary>
        public static int Wrap(int value, int max)
        {
            int ret = value % max;
            return ret < 0 ? ret + max : ret;
        }

        public static float Wrap(float value, float max)
        {
            float ret = value % max;
            return ret < 0 ? ret + max : ret;
        }

        /// <summary>
        /// Wraps a yaw in radians into [0, 2π).
        /// </summary>
        public static float WrapYaw(float yaw)
        {
            return Wrap(yaw, 2f * HMathf.PI);
        }

        /// <summary>
        /// Maps [0, range) onto the 256 values of a byte.
        /// </summary>
        public static byte RemapToByte(float value, float range)
        {
            return (byte)HMathf.Clamp(HMathf.RoundToInt(value / range * 256f) % 256, 0, 255);
        }

        public static float RemapToFloat(byte value, float range)
        {
            return value * range / 256f;
        }

        /// <summary>
        /// Maps [-range/2, range/2] onto the 65536 values of a ushort; values outside are clamped.
        /// </summary>
        public static ushort RemapToUShort(float value, float range)
        {
            return (ushort)HMathf.Clamp(HMathf.RoundToInt((value / range + 0.5f) * ushort.MaxValue), 0, ushort.MaxValue);
        }

        public static float RemapToFloat(ushort value, float range)
        {
            return ((float)value / ushort.MaxValue - 0.5f) * range;
        }
    }
}
