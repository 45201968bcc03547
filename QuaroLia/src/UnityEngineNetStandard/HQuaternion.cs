/*
 * Stores a rotation as four floats, with w as the scalar part, and builds one in two ways. Euler
 * makes one quaternion per axis from degree angles and chains them with the product operator.
 * LookRotation builds an orthonormal basis from two directions and converts that basis matrix into
 * a quaternion. Nothing is shared between calls, and each method returns a new struct.
 */
using System;

namespace UnityEngineNetStandard
{
    /// <summary>
    /// A rotation in the engine's left-handed frame (y up, z forward).
    /// </summary>
    [Serializable]
    public struct HQuaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public HQuaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static HQuaternion identity => new HQuaternion(0f, 0f, 0f, 1f);

        /// <summary>
        /// Degrees about z, then x, then y, as the engine applies them.
        /// </summary>
        public static HQuaternion Euler(HVector3 degrees)
        {
            // Multiplying degrees by pi/360 gives half the angle in radians, since a quaternion
            // uses sin and cos of half the turn; 90 degrees about y yields (0, 0.707, 0, 0.707).
            float toHalfRad = HMathf.PI / 360f;
            HQuaternion qx = new HQuaternion((float)Math.Sin(degrees.x * toHalfRad), 0f, 0f, (float)Math.Cos(degrees.x * toHalfRad));
            HQuaternion qy = new HQuaternion(0f, (float)Math.Sin(degrees.y * toHalfRad), 0f, (float)Math.Cos(degrees.y * toHalfRad));
            HQuaternion qz = new HQuaternion(0f, 0f, (float)Math.Sin(degrees.z * toHalfRad), (float)Math.Cos(degrees.z * toHalfRad));
            // The product applies its right operand first, so the z turn happens first, then x,
            // then y.
            return qy * qx * qz;
        }

        /// <summary>
        /// The rotation whose z axis points along forward and whose y axis is as close to up as
        /// forward allows.
        /// </summary>
        public static HQuaternion LookRotation(HVector3 forward, HVector3 up)
        {
            HVector3 f = forward.Normalized();
            // If up is parallel to forward, the cross product is zero and Normalized returns zero,
            // so r and u both come out zero.
            HVector3 r = HVector3.Cross(up, f).Normalized();
            HVector3 u = HVector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            // Each branch divides by an s built from the largest diagonal term, which keeps s away
            // from zero; forward (0,0,1) with up (0,1,0) gives trace 3, s 4 and the identity.
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new HQuaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new HQuaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new HQuaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float s2 = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new HQuaternion((f.x + r.z) / s2, (f.y + u.z) / s2, 0.25f * s2, (r.y - u.x) / s2);
        }

        public static HQuaternion operator *(HQuaternion a, HQuaternion b)
        {
            return new HQuaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }
    }
}
