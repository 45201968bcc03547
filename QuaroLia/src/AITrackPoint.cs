using System;
using UnityEngineNetStandard;

namespace QuaroLia
{
    /// <summary>
    /// One authored point of the track or pit lane: its centre and edges, what it marks, and how
    /// wide the kerb, asphalt, gravel and run-off are beyond each edge.
    /// </summary>
    [Serializable]
    public class AITrackPoint
    {
        public enum EType
        {
            Normal,
            StartSector,
            Grid1,
            PitLane,
            PitStart,
            PitEnd,
            PitLaneStartLine,
            PitSafety,
            PitPlayer1,
            PitPlayer2,
            PitTeam1,
            PitTeam2,
            PitTeam3,
            PitTeam4,
            PitTeam5,
            PitTeam6,
            PitTeam7,
            PitTeam8,
            PitTeam9,
            PitTeam10,
        }

        public HVector3 Position;
        public HVector3 PositionLeft;
        public HVector3 PositionRight;
        public EType Type;

        /// <summary>
        /// Set where the point is made, so a pit point keeps it when Import gives it a pit box type.
        /// </summary>
        public bool IsPitLane;

        public float KerbWidthLeft;
        public float KerbWidthRight;
        public float AsphaltWidthLeft;
        public float AsphaltWidthRight;
        public float GravelWidthLeft;
        public float GravelWidthRight;
        public float RunOffWidthLeft;
        public float RunOffWidthRight;

        /// <summary>
        /// Index of the first span Bake made from this point.
        /// </summary>
        public int FirstSpan;

        public void CopyInfoFrom(AITrackPoint other)
        {
            Type = other.Type;
            KerbWidthLeft = other.KerbWidthLeft;
            KerbWidthRight = other.KerbWidthRight;
            AsphaltWidthLeft = other.AsphaltWidthLeft;
            AsphaltWidthRight = other.AsphaltWidthRight;
            GravelWidthLeft = other.GravelWidthLeft;
            GravelWidthRight = other.GravelWidthRight;
            RunOffWidthLeft = other.RunOffWidthLeft;
            RunOffWidthRight = other.RunOffWidthRight;
        }

        public HVector3 GetRightVector()
        {
            return (PositionRight - PositionLeft).Normalized();
        }

        public HVector3 GetFwdVector()
        {
            return HVector3.Cross(GetRightVector(), HVector3.up).Normalized();
        }
    }
}
