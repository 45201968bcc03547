/*
 * Holds a three-float vector with y up and supplies the arithmetic that HQuaternion and other code
 * use: length, normalizing, dot and cross products, distance and unclamped interpolation. Each
 * operation returns a new value and leaves its operands unchanged.
 */
using System;

namespace UnityEngineNetStandard
{
    /// <summary>
    /// y is up; the ground plane is x and z.
    /// </summary>
    [Serializable]
    public struct HVector3
    {
        public float x;
        public float y;
        public float z;

        public HVector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static HVector3 zero => new HVector3(0f, 0f, 0f);

        public static HVector3 up => new HVector3(0f, 1f, 0f);

        public float Length() => (float)Math.Sqrt(x * x + y * y + z * z);

        /// <summary>
        /// The unit vector, or zero for a zero vector.
        /// </summary>
        public HVector3 Normalized()
        {
            float length = Length();
            // Lengths at or below 1e-5 return zero instead of dividing, so a near-zero vector
            // never becomes huge or NaN.
            return length > 1e-5f ? this / length : zero;
        }

        public static float Dot(HVector3 a, HVector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        /// <summary>
        /// Cross((0,1,0), (0,0,1)) gives (1,0,0), and swapping the operands flips the sign, so the
        /// operand order in LookRotation decides which way r points.
        /// </summary>
        public static HVector3 Cross(HVector3 a, HVector3 b) => new HVector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        /// <summary>
        /// Built from subtraction and Length, so it costs one square root.
        /// </summary>
        public static float Distance(HVector3 a, HVector3 b) => (a - b).Length();

        /// <summary>
        /// Not clamped: t past 1 carries on along the line, as prediction needs.
        /// </summary>
        public static HVector3 Lerp(HVector3 a, HVector3 b, float t)
        {
            return new HVector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        public static HVector3 operator +(HVector3 a, HVector3 b) => new HVector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static HVector3 operator -(HVector3 a, HVector3 b) => new HVector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static HVector3 operator *(HVector3 a, float d) => new HVector3(a.x * d, a.y * d, a.z * d);

        public static HVector3 operator *(float d, HVector3 a) => new HVector3(a.x * d, a.y * d, a.z * d);

        public static HVector3 operator /(HVector3 a, float d) => new HVector3(a.x / d, a.y / d, a.z / d);

        /// <summary>
        /// Prints two decimals only, so values that differ slightly can print the same.
        /// </summary>
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }
}
