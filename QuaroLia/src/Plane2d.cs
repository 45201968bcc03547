/*
 * A 2D line held as a normal and an offset: PointDistance returns Dot(Normal, pt) + Distance, and
 * Lerp blends two lines field by field.
 */
using UnityEngineNetStandard;

namespace QuaroLia
{
    public struct Plane2d
    {
        public HVector2 Normal;
        public float Distance;
        public Plane2d(float nx, float ny, float dist)
        {
            Normal = new HVector2(nx, ny);
            Distance = dist;
        }

        public float PointDistance(HVector2 pt)
        {
            return HVector2.Dot(Normal, pt) + Distance;
        }

        public static Plane2d Lerp(Plane2d a, Plane2d b, float t)
        {
            // The blended normal is renormalized, but the constructor does not normalize its
            // input.
            return new Plane2d()
            {
                Normal = HVector2.Lerp(a.Normal, b.Normal, t).Normalized(),
                Distance = HMathf.Lerp(a.Distance, b.Distance, t),
            };
        }
    }
}
