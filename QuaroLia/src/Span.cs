/*
 * Models one cross-section of a track as a segment from a left edge point to a right edge point,
 * with a racing line stored as a fraction across it. The constructor caches 3D and 2D forms of the
 * segment, a forward direction and unit normals pointing inward from each edge. Initialise must
 * run afterwards with the track layout to fill SpanInvLength, SpanDir and the two wall planes,
 * which are excluded from serialization along with Cars. Kerb methods build boundary planes
 * shifted outward from each edge by widths interpolated between two layout track points.
 */
using System;
using UnityEngineNetStandard;
using QuaroLia.Helpers;

namespace QuaroLia
{
    [Serializable]
    public class Span
    {
        public readonly HVector3 Left;
        public readonly HVector3 Right;
        public float Line;      // 0=Left, 1=Right
        public float Radius;
        public float Distance;
		public readonly int TrackPoint0;
		public readonly int TrackPoint1;
		public readonly float TrackPointLerp;
        [NonSerialized] public uint Cars;
        public const float k_offTrackRange = 3.0f;
        /// <summary>
        /// 3 + 4 = 7.
        /// </summary>
        public const float k_maxLineRange = k_offTrackRange + 4f;
        public const float k_spanDistanceRange = 32.0f;
        /// <summary>
        /// 32 * 0.5 = 16.
        /// </summary>
        public const float k_spanHalfDistanceRange = k_spanDistanceRange * 0.5f;

        public readonly HVector2 Left2d;
        public readonly HVector2 Right2d;
        public readonly HVector3 LinePosition;
        public readonly HVector2 LinePosition2d;
        public readonly HVector2 Fwd2d;         // This span's perpendicular to the axel

        [NonSerialized] public float SpanInvLength;
        [NonSerialized] public HVector2 SpanDir;

        public readonly HVector2 RightToLeft2d;
        public readonly HVector3 RightToLeft;

        [NonSerialized] public Plane2d WallLeft;
        [NonSerialized] public Plane2d WallRight;

        public readonly HVector2 LeftWallNormal;
        public readonly HVector2 RightWallNormal;

        public readonly float Width;

		public Span(HVector3 left, HVector3 right, float line, int trackPoint0, int trackPoint1, float trackPointLerp)
        {
            Left = left;
            Right = right;
            Line = line;
            Radius = 0.0f;
            Distance = 0.0f;
			TrackPoint0 = trackPoint0;
			TrackPoint1 = trackPoint1;
			TrackPointLerp = trackPointLerp;
            // Holds Right - Left, so Left + t * RightToLeft runs from Left at t = 0 to Right at t
            // = 1.
            RightToLeft = Right - Left;
            Width = (Right - Left).Length();

            // Compute Line Position
            LinePosition = HVector3.Lerp(Left, Right, Line);

            // 2D Cache
            Left2d = MathHelpers.Vector3dTo2d(Left);
            Right2d = MathHelpers.Vector3dTo2d(Right);
            RightToLeft2d = Right2d - Left2d;
            LinePosition2d = MathHelpers.Vector3dTo2d(LinePosition);
            // Unit vector perpendicular to the edge-to-edge segment; which side it points to
            // follows Perp2d.
            Fwd2d = RightToLeft2d.Perp2d().Normalized();

            // Each normal points from its own edge toward the other, i.e. into the track.
            LeftWallNormal = (Right2d - Left2d).Normalized();
            RightWallNormal = (Left2d - Right2d).Normalized();

            Cars = 0;
        }

        public void Initialise(TrackLayout layout)
        {
            HVector2 spanVector = (Right2d - Left2d);
            // A span whose edges coincide in 2D has length 0, making SpanInvLength infinite.
            SpanInvLength = 1.0f / spanVector.Length();
            SpanDir = spanVector * SpanInvLength;

            // Derive planes
            WallLeft = GetWallLeft(layout);
            WallRight = GetWallRight(layout);
        }

        public HVector3 GetPosition(float t)
        {
            return HVector3.Lerp(Left, Right, t);
        }

        public HVector2 GetPosition2d(float t)
        {
            return MathHelpers.Vector3dTo2d(Left + (t * RightToLeft));
        }

        /// <summary>
        /// Keeps the car's half-width inside the span. For example, with Width 10 and half-width 1
        /// the fraction is 0.1, so t = 0.95 becomes 0.9 and t = -0.2 becomes 0.1. If the car is
        /// wider than the span, the result is 1 - fraction, e.g. 0.25 for Width 2 and half-width
        /// 1.5.
        /// </summary>
        public float ClampLine(float t, float carHalfWidth)
        {
            float carPercentOfSpan = carHalfWidth / Width;
            return HMathf.Min(1.0f - carPercentOfSpan, HMathf.Max(carPercentOfSpan, t));
        }

        /// <summary>
        /// Projects the offset onto the left-to-right direction and divides by Width to turn units
        /// into a fraction. For example, on a span of Width 10, a 2-unit shift toward Right adds
        /// 0.2 before clamping.
        /// </summary>
        public void AdjustLine(HVector3 offset, float carHalfWidth)
        {
            HVector3 toRightNormal = (Right - Left).Normalized();
            Line = ClampLine(Line + (HVector3.Dot(toRightNormal, offset) / Width), carHalfWidth);
        }

        /// <summary>
        /// Signed distance of pos along Fwd2d from the edge-to-edge line through Left2d; it is 0 on
        /// that line.
        /// </summary>
        public float PointDistance(HVector2 pos)
        {
            return HVector2.Dot(pos - Left2d, Fwd2d);
        }

        public HVector2 WorldPositionFromSpanCoordinate(float distance, float line)
        {
            HVector2 leftToRight = RightToLeft2d;
            HVector2 forward = Fwd2d;

            forward *= distance;
            leftToRight *= line;
            
            return Left2d + forward + leftToRight;
        }

        /// <summary>
        /// The wall sits past the left edge by the run-off width, since n points inward. With d =
        /// -n·p, n·x + d is 0 on the wall and positive on the track side. For example, Left2d
        /// (0,0), n (1,0) and roW 2 give p (-2,0) and d 2, so the left edge scores 2.
        /// </summary>
        Plane2d GetWallLeft(TrackLayout layout)
        {
			AITrackPoint t0 = layout.TrackPoints[TrackPoint0];
			AITrackPoint t1 = layout.TrackPoints[TrackPoint1];

			float roW = HMathf.Lerp(t0.RunOffWidthLeft, t1.RunOffWidthLeft, TrackPointLerp);
            HVector2 n = LeftWallNormal;
            HVector2 p = Left2d - (n * roW);

            float d = -HVector2.Dot(n, p);

            return new Plane2d
            {
                Normal = n,
                Distance = d
            };
        }

		/// <summary>
		/// Mirror of GetWallLeft, using the right run-off width and the right edge.
		/// </summary>
		Plane2d GetWallRight(TrackLayout layout)
		{
			AITrackPoint t0 = layout.TrackPoints[TrackPoint0];
			AITrackPoint t1 = layout.TrackPoints[TrackPoint1];

			float roW = HMathf.Lerp(t0.RunOffWidthRight, t1.RunOffWidthRight, TrackPointLerp);
			HVector2 n = RightWallNormal;
            HVector2 p = Right2d - (n * roW);

            float d = -HVector2.Dot(n, p);

            return new Plane2d
            {
                Normal = n,
                Distance = d
            };
        }
      
        /// <summary>
        /// All four planes share the inward normal. inner passes through Left2d, and adding a width
        /// w to Distance moves a plane w units outward from the edge. For example, a kerb width of
        /// 1 puts outer one unit beyond the edge. Negative interpolated widths clamp to 0, so that
        /// plane coincides with inner.
        /// </summary>
        public void GetKerbLeft(out Plane2d inner, out Plane2d outer, out Plane2d asphalt, out Plane2d gravel, TrackLayout layout)
        {
			AITrackPoint t0 = layout.TrackPoints[TrackPoint0];
			AITrackPoint t1 = layout.TrackPoints[TrackPoint1];

			HVector2 n = LeftWallNormal;

            inner = new Plane2d {Normal = n, Distance = -HVector2.Dot(Left2d, n)};
			outer = new Plane2d {Normal = n, Distance = -HVector2.Dot(Left2d, n) + HMathf.Max(0, HMathf.Lerp(t0.KerbWidthLeft, t1.KerbWidthLeft, TrackPointLerp))};
			asphalt = new Plane2d {Normal = n, Distance = -HVector2.Dot(Left2d, n) + HMathf.Max(0, HMathf.Lerp(t0.AsphaltWidthLeft, t1.AsphaltWidthLeft, TrackPointLerp))};
			gravel = new Plane2d {Normal = n, Distance = -HVector2.Dot(Left2d, n) + HMathf.Max(0, HMathf.Lerp(t0.GravelWidthLeft, t1.GravelWidthLeft, TrackPointLerp))};
        }

        /// <summary>
        /// Mirror of GetKerbLeft, built from Right2d and the right-side widths.
        /// </summary>
        public void GetKerbRight(out Plane2d inner, out Plane2d outer, out Plane2d asphalt, out Plane2d gravel, TrackLayout layout)
		{
			AITrackPoint t0 = layout.TrackPoints[TrackPoint0];
			AITrackPoint t1 = layout.TrackPoints[TrackPoint1];

			HVector2 n = RightWallNormal;

            inner = new Plane2d { Normal = n, Distance = -HVector2.Dot(Right2d, n) };
			outer = new Plane2d {Normal = n, Distance = -HVector2.Dot(Right2d, n) + HMathf.Max(0, HMathf.Lerp(t0.KerbWidthRight, t1.KerbWidthRight, TrackPointLerp))};
			asphalt = new Plane2d { Normal = n, Distance = -HVector2.Dot(Right2d, n) + HMathf.Max(0, HMathf.Lerp(t0.AsphaltWidthRight, t1.AsphaltWidthRight, TrackPointLerp)) };
			gravel = new Plane2d { Normal = n, Distance = -HVector2.Dot(Right2d, n) + HMathf.Max(0, HMathf.Lerp(t0.GravelWidthRight, t1.GravelWidthRight, TrackPointLerp)) };
		}
    }
}
