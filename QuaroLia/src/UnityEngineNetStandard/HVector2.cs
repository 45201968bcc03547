using System;

namespace UnityEngineNetStandard
{
    [Serializable]
    public struct HVector2
    {
        public float x;
        public float y;

        public HVector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static HVector2 zero => new HVector2(0f, 0f);

        public float Length() => (float)Math.Sqrt(x * x + y * y);

        public float LengthSquared() => x * x + y * y;

        /// <summary>
        /// The unit vector, or zero for a zero vector.
        /// </summary>
        public HVector2 Normalized()
        {
            float length = Length();
            return length > 1e-5f ? this / length : zero;
        }

        /// <summary>
        /// This vector turned a quarter turn clockwise: (x, y) becomes (y, -x). For a span's
        /// left-to-right vector that points back along the track, so a point the span has been
        /// passed by measures negative on it.
        /// </summary>
        public HVector2 Perp2d() => new HVector2(y, -x);

        public static float Dot(HVector2 a, HVector2 b) => a.x * b.x + a.y * b.y;

        public static float Distance(HVector2 a, HVector2 b) => (a - b).Length();

        /// <summary>
        /// Not clamped: t past 1 carries on along the line, as prediction needs.
        /// </summary>
        public static HVector2 Lerp(HVector2 a, HVector2 b, float t)
        {
            return new HVector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
        }

        public static HVector2 operator +(HVector2 a, HVector2 b) => new HVector2(a.x + b.x, a.y + b.y);

        public static HVector2 operator -(HVector2 a, HVector2 b) => new HVector2(a.x - b.x, a.y - b.y);

        public static HVector2 operator -(HVector2 a) => new HVector2(-a.x, -a.y);

        public static HVector2 operator *(HVector2 a, float d) => new HVector2(a.x * d, a.y * d);

        public static HVector2 operator *(float d, HVector2 a) => new HVector2(a.x * d, a.y * d);

        public static HVector2 operator /(HVector2 a, float d) => new HVector2(a.x / d, a.y / d);

        public override string ToString() => $"({x:F2}, {y:F2})";
    }
}
