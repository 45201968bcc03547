/*
 * Models a race track as an ordered list of AI track points, with the main loop first and the
 * pit-lane points after it, and turns them into spans. A span is a left-to-right cross-section
 * placed about every kSpanSpacing units along the track. Import merges freshly captured point
 * lists, keeps the types of nearby old points and flags any missing pit, pit-stop and sector
 * markers. Bake must run after Import to rebuild the spans, the lap length and the per-span
 * distances. Span navigation, car occupancy, lap distance, sector, grid and pit-stop queries all
 * read the baked spans and the points together.
 */
using System;
using System.IO;

using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;

using UnityEngineNetStandard;
using Newtonsoft.Json;
using QuaroLia.Helpers;

namespace QuaroLia
{
    /// <summary>
    /// Indices follow one layout: TrackPoints hold main-loop points before pit-lane points, and
    /// spans below NumMainLoopSpans belong to the main loop while later spans belong to the pit
    /// lane.
    /// </summary>
    [Serializable]
    public class TrackLayout 
    {
        /// <summary>
        /// Sector indices run from SECTOR_ONE (0) to SECTOR_THREE (2), and the sector methods
        /// reject anything outside that range.
        /// </summary>
        public const int kNumberOfSectors = 3;

        public const int SECTOR_ONE = 0;
        public const int SECTOR_TWO = 1;
        public const int SECTOR_THREE = 2;

        /// <summary>
        /// When true, odd rankings (pole is ranking 1) go right of the centre line and even
        /// rankings go left; when false, it is the other way round.
        /// </summary>
        public bool GridStartOnRight = false;
        /// <summary>
        /// Gap in track distance between consecutive grid slots; with 6, ranking 3 starts 12 units
        /// behind the Grid1 point.
        /// </summary>
        public float GridPositionSpacing = 6.0f;
        /// <summary>
        /// Added to 0.5 and multiplied by the centre-to-edge vector, so 0 puts a car a quarter of
        /// the track width off the centre line.
        /// </summary>
        public float GridPositionDistanceFromMiddle;

        /// <summary>
        /// Picks which edge of a pit-stop point the garage sits beyond; PitGarageDistance is how
        /// far past that edge it lies.
        /// </summary>
        public bool PitGarageOnLeft = false;
        public float PitGarageDistance = 3.0f;

        /// <summary>
        /// Default match radius for GetClosestPoint; Import copies point info only from old points
        /// closer than this.
        /// </summary>
        const float kMatchPointDistanceThreshold = 10;

        /// <summary>
        /// Written by Bake as the count of spans built from main-loop points; all pit spans are
        /// stored after this index.
        /// </summary>
        public int NumMainLoopSpans;

        /// <summary>
        /// Span indices recorded by Bake for the pit entry, the pit exit and the pit-lane start
        /// line; they stay -1 when the marker is not found.
        /// </summary>
        public int pitLaneStartSpan;
        public int pitLaneEndSpan;
        public int pitLaneStartLineSpan;

        /// <summary>
        /// Lap length set by Bake as the summed distances between successive main-loop span
        /// midpoints, including the closing gap back to span 0.
        /// </summary>
        public float TrackDistance;

        /// <summary>
        /// AddSpans divides each point-to-point segment by this and rounds down, always giving at
        /// least one span per segment.
        /// </summary>
        public const float kSpanSpacing = 5.0f;

        /// <summary>
        /// Rebuilt from scratch by Bake; entries are read, changed and stored back at the same
        /// index whenever a field is updated.
        /// </summary>
        public List<Span> spans = new List<Span>();

        [UnityEngine.Tooltip( "How far into the race before running avoidance behaviour (ensures cars don't immediately turn at the start of the race)" )]
        public float DriveStraightAtStartDistance = 50.0f;
        
        /// <summary>
        /// Main-loop points come first and pit-lane points follow, which NumMainLoopPoints and Bake
        /// both depend on.
        /// </summary>
        public List<AITrackPoint> TrackPoints = new List<AITrackPoint>();


        public TrackLayout()
        {
        }
          
        /// <summary>
        /// Main-loop spans fill indices 0 to NumMainLoopSpans - 1, and pit spans fill the rest up
        /// to NumSpans - 1.
        /// </summary>
        public int FirstSpanOnMainLoop => 0;
        public int LastSpanOnMainLoop => NumMainLoopSpans - 1;

        public int FirstSpanInPit => NumMainLoopSpans;
        public int LastSpanInPit => NumSpans - 1;
        
        /// <summary>
        /// Serializes the whole layout with Json.NET to JSON/&lt;type
        /// name&gt;/TrackLayout_&lt;filename&gt;.json under the working directory, creating the
        /// folder first so the write does not fail on a missing directory.
        /// </summary>
        public void Export(string filename)
        {
            string json = JsonConvert.SerializeObject(this);
            Directory.CreateDirectory(string.Format(@"JSON/{0}", GetType().Name));
            File.WriteAllText(string.Format(@"JSON/{0}/TrackLayout_{1}.json", GetType().Name, filename), json);
        }

        public int NumPoints => TrackPoints.Count;
        
        /// <summary>
        /// Returns the index of the first pit-lane point, which is also the number of points before
        /// it; it returns the full count when no point is in the pit lane.
        /// </summary>
        public int NumMainLoopPoints
        {
            get
            {
                int i = 0;
                for(;  i < TrackPoints.Count; i++)
                {
                    if(TrackPoints[i].IsPitLane)
                    {
                        break;
                    }
                }
                return i;
            }
        }
        
        private int NumPointsOfType(List<AITrackPoint> points, AITrackPoint.EType type)
        {
            int ret = 0;
            foreach(var point in points)
            {
                if(point.Type == type)
                {
                    ret++;
                }
            }

            return ret;
        }

        /// <summary>
        /// Index of the first PitStart point, or -1 when there is none; Bake starts pit spans from
        /// here.
        /// </summary>
        public int PitStartPoint
        {
            get
            {
                for(int i = 0; i<TrackPoints.Count; ++i)
                {
                    if(TrackPoints[i].Type == AITrackPoint.EType.PitStart)
                        return i;
                }
                return -1; 
            }
        }

        /// <summary>
        /// Index of the first PitEnd point, or -1; Bake joins the last pit-lane point back to this
        /// point.
        /// </summary>
        public int PitEndPoint
        {
            get
            {
                for(int i = 0; i<TrackPoints.Count; ++i)
                {
                    if(TrackPoints[i].Type == AITrackPoint.EType.PitEnd)
                        return i;
                }
                return -1; 
            }
        }

        /// <summary>
        /// The argument indexes TrackPoints, not spans; an out-of-range index is logged and
        /// answered with Normal instead of throwing.
        /// </summary>
        public AITrackPoint.EType GetPointType( int spanIndex )
        {
            try
            {
                return TrackPoints[spanIndex].Type;
            }
            catch(ArgumentOutOfRangeException e)
            {
                HDebug.LogErrorFormat( "Invalid spanIndex: {0}\n{1}", spanIndex, e.Message );
                return AITrackPoint.EType.Normal;
            }
        }

        /// <summary>
        /// Returns the unit direction from point i to the next point. With fewer than two points it
        /// returns +Z. At the last point it either wraps to point 0 when looping, or reuses the
        /// segment from the previous point to the last one.
        /// </summary>
        public HVector3 GetPointDir(int i, bool pit, bool looping)
        {
            if (TrackPoints.Count < 2)
                return new HVector3(0.0f, 0.0f, 1.0f);

            int iFrom = i;
            int iTo = i + 1;
            
            if(iTo == TrackPoints.Count)
            {
                if (looping)
                    iTo = 0;
                else
                {
                    iTo = iFrom;
                    iFrom--;
                }
            }

            return (TrackPoints[iTo].Position -
                    TrackPoints[iFrom].Position).Normalized();
        }

        /// <summary>
        /// Right-hand vector of point i as AITrackPoint reports it.
        /// </summary>
        public HVector3 GetPointPerp(int i)
        {
            return TrackPoints[i].GetRightVector();
        }

        //Returns points in form: Start then two sector points
        public List<int> GetSectorPoints()
        {
            // The list starts with point 0 (the start line) and adds the first kNumberOfSectors -
            // 1 StartSector point indices. StartSector markers at 40 and 85 give [0, 40, 85]. The
            // list is shorter when fewer markers exist.
            var sectorPoints = new List<int>(3);
            var lineCount = 0;
            sectorPoints.Add(0);
            for (int i = 0; i < NumPoints; i++)
            {
                if (GetPointType(i) == AITrackPoint.EType.StartSector)
                {
                    sectorPoints.Add(i);
                    lineCount++;
                    if (lineCount == kNumberOfSectors - 1)
                        break;
                }
            }

            return sectorPoints;
        }

        /// <summary>
        /// Maps a sector to its boundary points: sector one runs [0]-&gt;[1], sector two
        /// [1]-&gt;[2], and sector three [2]-&gt;[0], wrapping back to the start line. An invalid
        /// index leaves both outputs at -1.
        /// </summary>
        public void GetSectorPoints(int sectorIndex, out int startPoint, out int endPoint)
        {
            startPoint = -1;
            endPoint = -1;

            if (sectorIndex < 0 || sectorIndex > kNumberOfSectors - 1)
                return;

            var sectorPoints = GetSectorPoints();

            if (sectorIndex == SECTOR_ONE)
            {
                startPoint = sectorPoints[0];
                endPoint = sectorPoints[1];
            }
            else if (sectorIndex == SECTOR_TWO)
            {
                startPoint = sectorPoints[1];
                endPoint = sectorPoints[2];
            }
            else if (sectorIndex == SECTOR_THREE)
            {
                startPoint = sectorPoints[2];
                endPoint = sectorPoints[0];
            }
        }

        /// <summary>
        /// Sector three ends at the finish line, so it returns the full lap; other sectors measure
        /// along main-loop point segments up to their end point.
        /// </summary>
        public float GetSectorEndPointDistance(int sectorIndex)
        {
            if (sectorIndex == SECTOR_THREE)
                return TrackDistance;

            GetSectorPoints(sectorIndex, out int sectorStart, out int sectorEnd);
            return getPointDistanceAlongTrack(sectorEnd);
        }

        /// <summary>
        /// A sector starts where the previous one ends. With TrackDistance 1000 and sector one
        /// ending at 350, sector two starts at progress 0.35.
        /// </summary>
        public float GetSectorStartPointProgress(int sectorIndex)
        {
            if (sectorIndex == SECTOR_ONE)
                return 0.0f;

            return GetSectorEndPointProgress(sectorIndex - 1);
        }

        public float GetSectorEndPointProgress(int sectorIndex)
        {
            return GetSectorEndPointDistance(sectorIndex) / TrackDistance;
        }

        /// <summary>
        /// Calls Initialise on every span, passing this layout.
        /// </summary>
        public void SetupSpans()
        {
            for (int i = 0; i < spans.Count; i++)
            {
                spans[i].Initialise(this);
            }
        }

        /// <summary>
        /// Returns how many merged points found an old point within kMatchPointDistanceThreshold to
        /// copy info from. Markers that are still missing after the merge are then placed
        /// automatically, and the result replaces TrackPoints. Spans are not touched, so Bake is
        /// needed afterwards.
        /// </summary>
        public int Import(List<AITrackPoint> trackAIPoints, List<AITrackPoint> pitLaneAIPoints)
        {
            // First merge trackAIPoints and pitLaneAIPoints
            List<AITrackPoint> points = new List<AITrackPoint>(trackAIPoints.Count + pitLaneAIPoints.Count);
            points.AddRange(trackAIPoints);
            points.AddRange(pitLaneAIPoints);

            // Sync points with old points by copying point type
            int count = 0;

            for (int i = 0; i < points.Count; i++)
            {
                // Matching is by position only, across every old point and any type, so a
                // re-captured track keeps its hand-placed marker types where points barely moved.
                var match = GetClosestPoint(TrackPoints, points[i]);
                if (match == null)
                    continue;
                
                points[i].CopyInfoFrom(match);
                count++;
            }

            // If the new point data doesn't have a pit lane entrance point - flag it somewhere
            if(NumPointsOfType(points, AITrackPoint.EType.PitLaneStartLine) == 0)
            {
                // With no PitLaneStartLine, the pit-lane point nearest point 0 (the main-loop
                // start) is chosen, with no distance limit.
                var entranceMatch = GetClosestPoint(points, points[0], AITrackPoint.EType.PitLane, float.MaxValue);
                if(entranceMatch != null)
                {
                    entranceMatch.Type = AITrackPoint.EType.PitLaneStartLine;
                    HDebug.Log("No Pit Lane Start Line found, setting one automatically...");
                }
            }

            // Find the closest point to any of the pit lane points, use it to flag the pit enter point
            if(NumPointsOfType(points, AITrackPoint.EType.PitStart) == 0)
            {
                // The Normal point nearest the first pit-lane point is found, and the point two
                // indices before it is flagged; a match at index 120 marks index 118 as PitStart.
                var pitStartMatch = GetClosestPoint(points, pitLaneAIPoints[0], AITrackPoint.EType.Normal, float.MaxValue);
                if(pitStartMatch != null)
                {
                    int pitStartMatchIndex = points.IndexOf(pitStartMatch);
                    points[pitStartMatchIndex - 2].Type = AITrackPoint.EType.PitStart;
                    HDebug.Log("No Pit Start found, setting one automatically...");
                }
            }

            // Find the closest point to any of the pit lane points, use it to flag the pit exit point
            if(NumPointsOfType(points, AITrackPoint.EType.PitEnd) == 0)
            {
                // Mirrors the pit-start case: the Normal point nearest the last pit-lane point is
                // found, and the point two indices after it becomes PitEnd.
                var pitEndMatch = GetClosestPoint(points, pitLaneAIPoints[pitLaneAIPoints.Count-1], AITrackPoint.EType.Normal, float.MaxValue);
                if(pitEndMatch != null)
                {
                    int pitEndMatchIndex = points.IndexOf(pitEndMatch);
                    points[pitEndMatchIndex + 2].Type = AITrackPoint.EType.PitEnd;
                    HDebug.Log("No Pit End found, setting one automatically...");
                }
            }

            // Finds the first PitLaneStartLine, which anchors the default pit-stop slots placed
            // below.
            int pitLaneStartLine = -1;
            for(int i = 0; i < points.Count; i++)
            {
                if(points[i].Type == AITrackPoint.EType.PitLaneStartLine)
                {
                    pitLaneStartLine = i;
                    break;
                }
            }

            // Setup default pit stop points manually
            if(TrackPoints.Count == 0 && pitLaneStartLine != -1)
            {
                if(NumPointsOfType(points, AITrackPoint.EType.PitSafety) == 0)
                    points[pitLaneStartLine - 1].Type = AITrackPoint.EType.PitSafety;
                if(NumPointsOfType(points, AITrackPoint.EType.PitPlayer1) == 0)
                    points[pitLaneStartLine - 2].Type = AITrackPoint.EType.PitPlayer1;
                if(NumPointsOfType(points, AITrackPoint.EType.PitPlayer2) == 0)
                    points[pitLaneStartLine - 3].Type = AITrackPoint.EType.PitPlayer2;
                if(NumPointsOfType(points, AITrackPoint.EType.PitTeam1) == 0)
                    points[pitLaneStartLine - 4].Type = AITrackPoint.EType.PitTeam1;
                if(NumPointsOfType(points, AITrackPoint.EType.PitTeam2) == 0)
                    points[pitLaneStartLine - 5].Type = AITrackPoint.EType.PitTeam2;
                if(NumPointsOfType(points, AITrackPoint.EType.PitTeam3) == 0)
                    points[pitLaneStartLine - 6].Type = AITrackPoint.EType.PitTeam3;
                if(NumPointsOfType(points, AITrackPoint.EType.PitTeam4) == 0)
                    points[pitLaneStartLine - 7].Type = AITrackPoint.EType.PitTeam4;
                if(NumPointsOfType(points, AITrackPoint.EType.PitTeam5) == 0)
                    points[pitLaneStartLine - 8].Type = AITrackPoint.EType.PitTeam5;
                if(NumPointsOfType(points, AITrackPoint.EType.PitTeam6) == 0)
                    points[pitLaneStartLine - 9].Type = AITrackPoint.EType.PitTeam6;
                if(NumPointsOfType(points, AITrackPoint.EType.PitTeam7) == 0)
                    points[pitLaneStartLine - 10].Type = AITrackPoint.EType.PitTeam7;
                if(NumPointsOfType(points, AITrackPoint.EType.PitTeam8) == 0)
                    points[pitLaneStartLine - 11].Type = AITrackPoint.EType.PitTeam8;
                if(NumPointsOfType(points, AITrackPoint.EType.PitTeam9) == 0)
                    points[pitLaneStartLine - 12].Type = AITrackPoint.EType.PitTeam9;
                if(NumPointsOfType(points, AITrackPoint.EType.PitTeam10) == 0)
                    points[pitLaneStartLine - 13].Type = AITrackPoint.EType.PitTeam10;
            }

            // Update sector markers
            int num = NumPointsOfType(points, AITrackPoint.EType.StartSector);
            // Adds StartSector markers until kNumberOfSectors - 1 exist. With 300 main-loop points
            // and none present, it searches from 99 and 199 and flags the first Normal point at or
            // after each. The search stays within the main-loop range.
            for (int trackSector = 0; trackSector < kNumberOfSectors - 1 - num; trackSector++)
            {
                int di = (trackAIPoints.Count / kNumberOfSectors) * (trackSector + 1) - 1;
                for (int j = di; j < trackAIPoints.Count; j++)
                {
                    if (points[j].Type == AITrackPoint.EType.Normal)
                    {
                        points[j].Type = AITrackPoint.EType.StartSector;
                        break;
                    }
                }
            }

            TrackPoints = points;
            return count;
        }

        /// <summary>
        /// Returns the nearest point strictly closer than distanceThreshold, optionally restricted
        /// to one type, or null when nothing qualifies.
        /// </summary>
        private AITrackPoint GetClosestPoint(List<AITrackPoint> points, AITrackPoint point, AITrackPoint.EType? typeFilter = null, float distanceThreshold = kMatchPointDistanceThreshold)
        {
            HVector3 p0 = point.Position;
            AITrackPoint retPoint = null;
            float closestDist = float.MaxValue;
            
            for (int j = 0; j < points.Count; j++)
            {
                if (typeFilter != null && typeFilter.Value != points[j].Type)
                    continue;

                float d = HVector3.Distance(points[j].Position, p0);

                if (d < distanceThreshold && d < closestDist)
                {
                    retPoint = points[j];
                    closestDist = d;
                }
            }        

            return retPoint;
        }

        public int GetPitLaneStartSpan() { return pitLaneStartSpan; }
        public int GetPitLaneEndSpan() { return pitLaneEndSpan; }
        public int GetPitLaneStartLineSpan() { return pitLaneStartLineSpan; }

        /// <summary>
        /// Span 0 is the start line because Bake builds the main-loop spans starting from point 0.
        /// </summary>
        public int GetStartLineSpan()
        {
            return 0;
        }

        public int NumSpans => spans.Count;

        public int NumSectors => kNumberOfSectors;

        /// <summary>
        /// Rethrows an out-of-range access with the requested index and the span count in the
        /// message.
        /// </summary>
        public Span GetSpan(int spanIndex)
        {
            try
            {
                return spans[spanIndex];
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new ArgumentOutOfRangeException(string.Format("Span index {0}/{1} is out of range", spanIndex, spans.Count));
            }
        }

        /// <summary>
        /// Sets bit carIndex in the span's Cars mask, so car 3 adds 0b1000, and then writes the
        /// span back.
        /// </summary>
        public void AddSpanCar(int spanIndex, int carIndex)
        {
            var span = GetSpan(spanIndex);
            span.Cars |= (uint)(1 << carIndex);
            spans[spanIndex] = span;
        }

        public int GetSpanStartTrackPoint(int spanIndex)
        {
            return GetSpan(spanIndex).TrackPoint0;
        }

        public int GetSpanEndTrackPoint(int spanIndex)
        {
            return GetSpan(spanIndex).TrackPoint1;
        }

        /// <summary>
        /// Span index of the first span Bake created starting at this point, as recorded by
        /// AddSpans.
        /// </summary>
        public int GetPointFirstSpan(int pointIndex)
        {
            return TrackPoints[pointIndex].FirstSpan;
        }

        public uint GetSpanCars(int spanIndex)
        {
            return GetSpan(spanIndex).Cars;
        }

        public float GetSpanRacingLine(int spanIndex)
        {
            return GetSpan(spanIndex).Line;
        }

        public HVector3 GetPointPosition(int pointIndex)
        {
            return TrackPoints[pointIndex].Position;
        }

        /// <summary>
        /// Interpolates across the span: t = 0 is the left edge, 1 is the right edge and 0.5 is the
        /// centre.
        /// </summary>
        public HVector3 GetSpanPosition(int spanIndex, float t)
        {
            var span = GetSpan(spanIndex);
            return span.Left + t * (span.Right - span.Left);
        }

        public float GetAltitudeAtCenterOfSpan(int spanIndex)
        {
            Span span = GetSpan(spanIndex);
            return (span.Left + 0.5f * (span.Right - span.Left)).y;
        }

        public HVector2 GetSpanPosition2d(int spanIndex, float t)
        {
            var span = GetSpan(spanIndex);
            return span.Left2d + t * (span.Right2d - span.Left2d);
        }

        /// <summary>
        /// Projects pos onto the span's left-to-right axis and divides by the width, giving 0 at
        /// the left edge and 1 at the right. On a 10-wide span, a point 3 units from the left gives
        /// 0.3. A zero-width span makes magInv infinite and throws.
        /// </summary>
        public float GetLRCoordinateOnSpan(int spanIndex, HVector2 pos)
        {
            Span span = GetSpan(spanIndex);
            float magInv = 1f / (span.Right2d - span.Left2d).Length();

            if (float.IsInfinity(magInv))
                throw new DivideByZeroException("Magnitude of left to right span vector is 0");

            return HVector2.Dot(pos - span.Left2d, (span.Right2d - span.Left2d) * magInv) * magInv;
        }

        /// <summary>
        /// The result is signed; callers compare absolute values or test for a negative sign to
        /// tell which side of the span pos is on.
        /// </summary>
        public float GetDistanceToSpan(int spanIndex, HVector2 pos)
        {
            return GetSpan(spanIndex).PointDistance(pos);
        }

        /// <summary>
        /// Looks only forward from startingSpan, following getNextSpan through the pit when
        /// pitting, and keeps whichever of the start span and the next ten has the smallest
        /// absolute distance to pos.
        /// </summary>
        public int FindCloserSpan(int startingSpan, HVector2 pos, bool pitting)
        {
            int span = startingSpan;
            float distSpan = GetDistanceToSpan(span, pos);

            const int searchNumSpans = 10;
            int secondSpan = startingSpan;
            for (int i = 0; i < searchNumSpans; i++)
            {
                secondSpan = getNextSpan(secondSpan, pitting);
                float distSecondSpan = GetDistanceToSpan(secondSpan, pos);
                if (System.Math.Abs(distSecondSpan) < System.Math.Abs(distSpan))
                {
                    span = secondSpan;
                    distSpan = distSecondSpan;
                }
            }
            return span;
        }

        /// <summary>
        /// Brute-force search over the main-loop spans only, comparing 2D distance to each span's
        /// midpoint; it returns 0 when there are no main-loop spans.
        /// </summary>
        public int GetSpanFromPosition(HVector2 pos)
        {
            float minDist = float.MaxValue;
            int spanIndex = 0;
            for (int i = 0; i < NumMainLoopSpans; i++)
            {
                var span = GetSpan(i);
                var spanPos = span.GetPosition2d(0.5f);
                var dist = HVector2.Distance(spanPos, pos);
                if (dist < minDist)
                {
                    minDist = dist;
                    spanIndex = i;
                }
            }
            return spanIndex;
        }

        protected void AddSpans(int i0, int i1)
        {
            AITrackPoint trackPoint0 = TrackPoints[i0];
            AITrackPoint trackPoint1 = TrackPoints[i1];

            // Records on the start point which span index its segment begins at, before any spans
            // are appended.
            trackPoint0.FirstSpan = spans.Count;

            HVector3 p0 = trackPoint0.Position;
            HVector3 p1 = trackPoint1.Position;

            float length = (p1 - p0).Length();
            int numSpans = HMathf.Max(1, (int)(length / kSpanSpacing));
            float invNumSpans = 1.0f / numSpans;
            float lerpCoeff = 0;

            while (numSpans-- > 0)
            {
                HVector3 spanLeft = HVector3.Lerp(trackPoint0.PositionLeft, trackPoint1.PositionLeft, lerpCoeff);
                HVector3 spanRight = HVector3.Lerp(trackPoint0.PositionRight, trackPoint1.PositionRight, lerpCoeff);
                spans.Add(new Span(spanLeft, spanRight, 0.5f, i0, i1, lerpCoeff));
                lerpCoeff += invNumSpans;
            }
        }

        /// <summary>
        /// Clears every span's occupancy mask, then marks the spans around each car, so masks only
        /// ever reflect the latest set of cars.
        /// </summary>
        public void UpdateTouchedSpans(IEnumerable<ServerCar> cars)
        {
            resetSpans();

            foreach (var car in cars)
            {
                touchSpans(car);
            }
        }

        private void resetSpans()
        {
            for (int i = 0, len = spans.Count; i < len; ++i)
            {
                var span = spans[i];
                span.Cars = 0;
                spans[i] = span;
            }
        }

        /// <summary>
        /// Marks the two spans behind and the two ahead of the car; null cars are skipped.
        /// </summary>
        private void touchSpans(ServerCar car)
        {
            if (car == null) return;
            AddSpanCar(car.PrevPrevSpan, car.CarIndex);
            AddSpanCar(car.PrevSpan, car.CarIndex);
            AddSpanCar(car.NextSpan, car.CarIndex);
            AddSpanCar(car.NextNextSpan, car.CarIndex);
        }

        /// <summary>
        /// Throws for negative distances, and for distances beyond TrackDistance once the lap
        /// length is known. It walks main-loop point segments, skipping segments that end on
        /// pit-lane points, and returns the point whose cumulative distance is nearest. Point 0 is
        /// never returned.
        /// </summary>
        public AITrackPoint GetPointFromDistance(float distance)
        {
            if ((TrackDistance > 0.0f && distance > TrackDistance) || distance < 0.0f)
                throw new ArgumentException("GetPointFromDistance does not loop round outside the range of 0->TrackDistance");

            AITrackPoint closestPoint = null;
            float distAlongTrack = 0.0f;
            float closestDist = float.MaxValue;

            // Track loop
            for (int i = 1; i < TrackPoints.Count; ++i)
            {
                AITrackPoint prevTrackPoint = TrackPoints[i - 1];
                AITrackPoint nextTrackPoint = TrackPoints[i];

                // Don't add pit lanes
                if (nextTrackPoint.IsPitLane)
                    continue;

                distAlongTrack += HVector3.Distance(nextTrackPoint.Position, prevTrackPoint.Position);

                float dist = HMathf.Abs(distAlongTrack - distance);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closestPoint = nextTrackPoint;
                }
            }

            return closestPoint;
        }

        /// <summary>
        /// Progress is a lap fraction, so 0.5 on a 1000 lap asks for distance 500.
        /// </summary>
        public HVector3 GetPositionFromProgress(float progress)
        {
            return GetPositionFromDistance(progress * TrackDistance);
        }

        /// <summary>
        /// Walks point segments, subtracting each length until the remainder fits, then lerps
        /// within that segment. With 10-unit segments, 25 lands halfway between points 2 and 3.
        /// Reaching a pit-lane point swaps the next point for point 0, so the closing segment is
        /// used and the walk can carry on into another lap.
        /// </summary>
        public HVector3 GetPositionFromDistance(float distance)
        {
            float segmentDistance = 0.0f;
            // The walk starts at the segment between points 0 and 1, so distance is measured from
            // point 0.
            int pointIndex = 1;
            AITrackPoint prevTrackPoint = TrackPoints[pointIndex - 1];
            AITrackPoint nextTrackPoint = TrackPoints[pointIndex];

            //  Add the track point positions
            segmentDistance = HVector3.Distance(nextTrackPoint.Position, prevTrackPoint.Position);

            while (distance > segmentDistance)
            {
                distance -= segmentDistance;
                pointIndex++;
                nextTrackPoint = TrackPoints[pointIndex];
                prevTrackPoint = TrackPoints[pointIndex - 1];

                // If it's the pit lane end, the position is zero
                if (nextTrackPoint.IsPitLane)
                {
                    pointIndex = 0;
                    nextTrackPoint = TrackPoints[pointIndex];
                }
                segmentDistance = HVector3.Distance(nextTrackPoint.Position, prevTrackPoint.Position);
            }

            float lerp = distance / segmentDistance;
            return HVector3.Lerp(prevTrackPoint.Position, nextTrackPoint.Position, lerp);
        }

        public HVector3 GetPositionFromDistance(float distance, float line)
        {
            // C# % keeps the dividend's sign, so adding TrackDistance makes negatives positive:
            // -100 on a 1000 lap becomes 900, while 250 becomes 1250 and the walk goes once round
            // the loop through the wrap to point 0.
            distance %= TrackDistance;
            distance += TrackDistance;

            float segmentDistance = 0.0f;
            int pointIndex = 1;
            AITrackPoint prevTrackPoint = TrackPoints[pointIndex - 1];
            AITrackPoint nextTrackPoint = TrackPoints[pointIndex];

            //  Add the track point positions
            segmentDistance = HVector3.Distance(nextTrackPoint.Position, prevTrackPoint.Position);

            while (distance > segmentDistance)
            {
                distance -= segmentDistance;
                pointIndex++;
                nextTrackPoint = TrackPoints[pointIndex];
                prevTrackPoint = TrackPoints[pointIndex - 1];

                // If it's the pit lane end, the position is zero
                if (nextTrackPoint.IsPitLane)
                {
                    pointIndex = 0;
                    nextTrackPoint = TrackPoints[pointIndex];
                }
                segmentDistance = HVector3.Distance(nextTrackPoint.Position, prevTrackPoint.Position);
            }

            // The line value picks a lateral place at both segment ends, with 0 at the left edge
            // and 1 at the right; the two are then blended by the remaining distance.
            HVector3 prevLinePos = HVector3.Lerp(prevTrackPoint.PositionLeft, prevTrackPoint.PositionRight, line);
            HVector3 nextLinePos = HVector3.Lerp(nextTrackPoint.PositionLeft, nextTrackPoint.PositionRight, line);
            float lerp = distance / segmentDistance;
            return HVector3.Lerp(prevLinePos, nextLinePos, lerp);
        }

        private float getPointDistanceAlongTrack(int pointIndex)
        {
            return GetPointDistanceAlongTrack(TrackPoints[pointIndex]);
        }

        /// <summary>
        /// Sums main-loop segment lengths from point 0 up to and including the segment that reaches
        /// point. A point that never appears as a segment end, such as point 0 or a pit point, gets
        /// the full sum of those segments.
        /// </summary>
        private float GetPointDistanceAlongTrack(AITrackPoint point)
        {
            float distAlongTrack = 0.0f;

            // Track loop
            for (int i = 1; i < TrackPoints.Count; ++i)
            {
                AITrackPoint prevTrackPoint = TrackPoints[i - 1];
                AITrackPoint nextTrackPoint = TrackPoints[i];

                // Don't add pit lanes
                if (nextTrackPoint.IsPitLane)
                    continue;

                distAlongTrack += HVector3.Distance(prevTrackPoint.Position, nextTrackPoint.Position);

                if(nextTrackPoint == point)
                    break;
            }

            return distAlongTrack;
        }

        /// <summary>
        /// Places grid slots behind the first Grid1 point; with no Grid1 point it returns the
        /// origin and the identity rotation. With Grid1 at 200 and spacing 6, ranking 3 uses
        /// distance 188. A chosen distance below 0 makes GetPointFromDistance throw.
        /// </summary>
        public void GetGridPositionAndRotation(int ranking, out HVector3 position, out HQuaternion rotation)
        {
            AITrackPoint gridPoint = null;

            for(int i = 0; i < TrackPoints.Count; ++i)
            {
                if(TrackPoints[i].Type == AITrackPoint.EType.Grid1)
                {
                    gridPoint = TrackPoints[i];
                    break;
                }
            }

            if(gridPoint == null)
            {
                position = HVector3.zero;
                rotation = HQuaternion.identity;
                return;
            }

            float gridDistance = GetPointDistanceAlongTrack(gridPoint);
            float chosenDistance = gridDistance - ((ranking - 1) * GridPositionSpacing);
            AITrackPoint chosenPoint = GetPointFromDistance(chosenDistance);
            HVector3 gridOffsetDir = HVector3.zero;

            HVector3 leftToRight = chosenPoint.PositionRight - chosenPoint.PositionLeft;

            // Parity picks the side: the centre-minus-left vector points right, and the
            // centre-minus-right vector points left.
            if (ranking % 2 == (GridStartOnRight ? 1 : 0))
            {
                gridOffsetDir = chosenPoint.Position - chosenPoint.PositionLeft;
            }
            else
            {
                gridOffsetDir = chosenPoint.Position - chosenPoint.PositionRight;
            }



            // Places the car on the centre line at the chosen distance plus the lateral offset.
            // The rotation looks across the track from left to right and then applies a -90 degree
            // turn about the up axis.
            position = GetPositionFromDistance(chosenDistance) + gridOffsetDir * (0.5f + GridPositionDistanceFromMiddle);
            rotation = HQuaternion.LookRotation(leftToRight.Normalized(), HVector3.up) * HQuaternion.Euler(HVector3.up * -90.0f);
        }

        public void GetWorldCoordinatesFromTrackCoordinates(float trackDistance, float line, out HVector3 position, out HQuaternion rotation)
        {
            // Converts metres along the lap into a lap fraction so the progress overload can wrap
            // it.
            float progress = trackDistance / TrackDistance;
            GetWorldCoordinatesFromLapProgressAndLine(progress, line, out position, out rotation);
        }

        public void GetWorldCoordinatesFromLapProgressAndLine(float progress, float line, out HVector3 position, out HQuaternion rotation)
        {
            // Wraps any progress into [0, TrackDistance): -0.25 becomes 0.75 of the lap and 1.5
            // becomes 0.5. Adding a lap and taking the modulo again handles negatives, because %
            // keeps the sign.
            float distAlongTrack = progress % 1.0f * TrackDistance;
            distAlongTrack += TrackDistance;
            distAlongTrack %= TrackDistance;

            // The orientation comes from the nearest track point's width vector, while the
            // position comes from the interpolated line.
            AITrackPoint trackPoint = GetPointFromDistance(distAlongTrack);
            HVector3 cameraTrackDir = trackPoint.PositionRight - trackPoint.PositionLeft;

            position = GetPositionFromDistance(distAlongTrack, line);
            rotation = HQuaternion.LookRotation(cameraTrackDir.Normalized(), HVector3.up) * HQuaternion.Euler(HVector3.up * -90.0f);
        }

        /// <summary>
        /// Rebuilds all spans and distances from TrackPoints. The main loop goes first, with the
        /// last main point joined back to point 0. Lap distances are then summed through span
        /// midpoints. When both PitStart and PitEnd were seen, pit spans are appended and given
        /// distances that blend into the main-loop distances.
        /// </summary>
        public void Bake()
        {
            int numMainLoopPoints = NumMainLoopPoints;
            pitLaneStartSpan = -1;
            pitLaneEndSpan = -1;
            pitLaneStartLineSpan = -1;

            spans.Clear();

            // Main loop ---------------------------------

            for (int i = 0; i < numMainLoopPoints; i++)
            {
                int i0 = i;
                // The modulo joins the last main-loop point back to point 0, closing the loop.
                int i1 = (i + 1) % numMainLoopPoints;

                // Records the span index at which the segment starting on the PitStart or PitEnd
                // point begins; only the first occurrence counts.
                if (pitLaneStartSpan < 0 && TrackPoints[i].Type == AITrackPoint.EType.PitStart)
                {
                    pitLaneStartSpan = spans.Count;
                }
                else if (pitLaneEndSpan < 0 && TrackPoints[i].Type == AITrackPoint.EType.PitEnd)
                {
                    pitLaneEndSpan = spans.Count;
                }

                AddSpans(i0, i1);
            }

            // assume we've looped back to 0
            NumMainLoopSpans = spans.Count;

            // add a distance to main-loop spans
            float d = 0.0f;
            // Span 0 keeps whatever Distance it was created with; each later span adds the
            // midpoint-to-midpoint gap to the running total.
            for (int i = 1; i < NumMainLoopSpans; i++)
            {
                var s = GetSpan(i);
                var ps = GetSpan(i - 1);

                d += (s.GetPosition(0.5f) - ps.GetPosition(0.5f)).Length();

                s.Distance = d;
                spans[i] = s;
            }

            if (spans.Count == 0)
            {
                throw new Exception("Baking failed because no spans have been defined for this track");
            }

            // The lap length is the running total plus the closing gap from the last main-loop
            // span's midpoint back to span 0's midpoint.
            TrackDistance = d + (GetSpan(NumMainLoopSpans - 1).GetPosition(0.5f) - GetSpan(0).GetPosition(0.5f)).Length();


            // Pit lane ---------------------------
            // this needs to be made active in order for track coords to work


            if (pitLaneStartSpan >= 0 && pitLaneEndSpan >= 0)
            {
                // The pit lane runs from the PitStart point through every pit-lane point, then
                // closes back onto the PitEnd point.
                int i0 = PitStartPoint;
                for (int i1 = numMainLoopPoints; i1 < TrackPoints.Count; ++i1)
                {
                    // The start-line span is the first span of the segment that begins at the
                    // PitLaneStartLine point.
                    if (pitLaneStartLineSpan < 0 && TrackPoints[i0].Type == AITrackPoint.EType.PitLaneStartLine)
                    {
                        pitLaneStartLineSpan = spans.Count;
                    }
                    AddSpans(i0, i1);
                    i0 = i1;
                }

                // Add spans from last point of pit data back to the end of the track
                AddSpans(i0, PitEndPoint);

                if (pitLaneStartLineSpan < 0)
                {
                    // Without a start-line point, the midpoint of the pit spans is used: 400 main
                    // spans and 460 total give span 430.
                    pitLaneStartLineSpan = (NumMainLoopSpans + spans.Count) >> 1;
                }

                // add a distance to pit-lane spans after main-loop spans
                float d0 = GetSpan(pitLaneStartSpan).Distance; // this is the distance on the main-loop track at which the pits begin
                float d1 = GetSpan(pitLaneEndSpan).Distance; // this is the distance on the main-loop when heading back to racing it is rejoined
                HVector3 pitLaneStart = GetSpan(pitLaneStartSpan).GetPosition(0.5f);
                HVector3 pitLaneStartLine = GetSpan(pitLaneStartLineSpan).GetPosition(0.5f);
                HVector3 pitLaneEnd = GetSpan(pitLaneEndSpan).GetPosition(0.5f);
                HVector3 mainLoopToPitDir = (pitLaneEnd - pitLaneStart).Normalized();

                // add distances along the pit entry
                float invPitEntryLength = 1.0f / (pitLaneStartLine - pitLaneStart).Length();
                for (int i = NumMainLoopSpans; i < pitLaneStartLineSpan; i++)
                {
                    var s = GetSpan(i);
                    HVector3 pitSpan = s.GetPosition(0.5f);

                    // Projects the span midpoint onto the pit-start-to-pit-end direction and
                    // scales by the entry length, clamped to 0..1. With d0 = 900, TrackDistance =
                    // 1000 and halfway along the entry, the distance is 950.
                    float pitSpanLerp = HMathf.Clamp(HVector3.Dot(pitSpan - pitLaneStart, mainLoopToPitDir) * invPitEntryLength, 0.0f, 1.0f);

                    s.Distance = HMathf.Lerp(d0, TrackDistance, pitSpanLerp);

                    spans[i] = s;
                }

                // add distances along the pit exit
                invPitEntryLength = 1.0f / (pitLaneEnd - pitLaneStartLine).Length();
                for (int i = pitLaneStartLineSpan; i < spans.Count; i++)
                {
                    var s = GetSpan(i);
                    HVector3 pitSpan = s.GetPosition(0.5f);

                    float pitSpanLerp = HMathf.Clamp(HVector3.Dot(pitSpan - pitLaneStartLine, mainLoopToPitDir) * invPitEntryLength, 0.0f, 1.0f);

                    // Exit spans scale from 0 at the start line to d1 where the pit rejoins the
                    // main loop.
                    s.Distance = d1 * pitSpanLerp;
                    spans[i] = s;
                }
            }
        }

        /// <summary>
        /// Only the player pit slots shift 5 units back along the point's forward vector to give an
        /// approach position; other slots return the stop position unchanged.
        /// </summary>
        public HVector3 GetPitStopEntryPosition(AITrackPoint pitStopPoint)
        {
            var ret = GetPitStopPosition( pitStopPoint );
            if(pitStopPoint.Type != AITrackPoint.EType.PitPlayer1 && pitStopPoint.Type != AITrackPoint.EType.PitPlayer2)
            {
                return ret;
            }
            
            var fwd = pitStopPoint.GetFwdVector();
            var offset = fwd * -5f;
            ret += offset;

            return ret;
        }

        /// <summary>
        /// Same as the entry position but 5 units ahead along the forward vector, for player slots
        /// only.
        /// </summary>
        public HVector3 GetPitStopExitPosition(AITrackPoint pitStopPoint)
        {
            var ret = GetPitStopPosition( pitStopPoint );
            if(pitStopPoint.Type != AITrackPoint.EType.PitPlayer1 && pitStopPoint.Type != AITrackPoint.EType.PitPlayer2)
            {
                return ret;
            }
            
            var fwd = pitStopPoint.GetFwdVector();
            var offset = fwd * 5.0f;
            ret += offset;

            return ret;
        }

        /// <summary>
        /// Starts from the chosen edge of the pit-stop point and steps PitGarageDistance further
        /// outward along the width direction.
        /// </summary>
        public HVector3 GetPitStopPosition(AITrackPoint pitStopPoint)
        {
            HVector3 ret = PitGarageOnLeft ? pitStopPoint.PositionLeft : pitStopPoint.PositionRight;
            if (PitGarageOnLeft)
                ret += (pitStopPoint.PositionLeft - pitStopPoint.PositionRight).Normalized() * PitGarageDistance;
            else
                ret += (pitStopPoint.PositionRight - pitStopPoint.PositionLeft).Normalized() * PitGarageDistance;
            
            return ret;
        }

        /// <summary>
        /// Expresses the garage offset as a line value: with width 10 and distance 3, it is -0.3 on
        /// the left or 1.3 on the right.
        /// </summary>
        public float GetPitStopLinePosition(AITrackPoint pitStopPoint)
        {
            float width = HVector3.Distance(pitStopPoint.PositionLeft, pitStopPoint.PositionRight);
            if (PitGarageOnLeft) return -PitGarageDistance / width;
            else return (1.0f + PitGarageDistance / width);
        }

        /// <summary>
        /// When pitting, a span whose end point is PitStart leads into the first pit span. The last
        /// span of all rejoins the main loop at pitLaneEndSpan. Other pit spans step forward by
        /// one, and main-loop spans wrap modulo NumMainLoopSpans.
        /// </summary>
        public int getNextSpan(int span, bool PittingThisLap)
        {
            AITrackPoint.EType endType = GetPointType(GetSpanEndTrackPoint(span));

            //  We need to go up into the pit
            if (PittingThisLap && endType == AITrackPoint.EType.PitStart)
            {
                return NumMainLoopSpans;
            }
            //  If we're the last of the pit-lane start from the start of the list
            if (span == NumSpans - 1)
            {
                return GetPitLaneEndSpan();
            }
            //  We're in the pits but not on the last span
            if (span >= NumMainLoopSpans)
            {
                return span + 1;
            }
            //  Out on track, just increment
            return (span + 1) % NumMainLoopSpans;
        }

        /// <summary>
        /// Selects the backward path: through the pit lane when pitting, otherwise round the main
        /// loop.
        /// </summary>
        public int GetPrevSpan(int span, bool pittingThisLap)
        {
            if(pittingThisLap)
                return GetPrevSpanThroughPit(span);

            return GetPrevSpanThroughMainLoop(span);
        }

        public int GetPrevSpanThroughMainLoop(int span)
        {
            // Only span 0 needs wrapping; it goes through MathHelpers.Wrap over the main-loop span
            // count.
            if(span > 0) return span - 1;

            // Wrap
            return MathHelpers.Wrap(span - 1, NumMainLoopSpans);
        }

        /// <summary>
        /// Reverses getNextSpan's pit links: the rejoin span steps back to the last pit span, and
        /// the first pit span steps back to the pit entry span.
        /// </summary>
        public int GetPrevSpanThroughPit(int span)
        {
            if(span == GetPitLaneEndSpan())
                return LastSpanInPit;

            if(span == FirstSpanInPit)
                return GetPitLaneStartSpan();

            // Wrap
            return MathHelpers.Wrap(span - 1, NumSpans);
        }

        /// <summary>
        /// Interpolates the lap distance between two spans using their signed distances to
        /// position. t = d0 / (d0 - d1) is where the sign changes: with d0 = 2, d1 = -3, ds = 100
        /// and de = 105, t is 0.4 and the result is 102.
        /// </summary>
        public float GetTrackDistanceFromPosition(int prevSpan, int nextSpan, HVector2 position)
        {
            // when we get very fast, this might be possible
            if (prevSpan == nextSpan) {
                return GetSpan(prevSpan).Distance;
            }

            float d0 = GetDistanceToSpan(prevSpan, position);
            float d1 = GetDistanceToSpan(nextSpan, position);

            float ds = GetSpan(prevSpan).Distance;
            float de;
            float ret = ds;
            // Spans just past the finish or pit-lane start line restart their stored Distance near
            // 0, so TrackDistance is used as the end value instead.
            if ( nextSpan == GetStartLineSpan() || // we're about to cross the start/finish line
                nextSpan == GetPitLaneStartLineSpan() ) { // we're about to cross the pit entry/exit line
                de = TrackDistance;
            } else {
                de = GetSpan(nextSpan).Distance;
            }
            float ss = de - ds;
            if ( HMathf.Approximately(ss, 0.0f) ) {
                return de + d1;
            }
            // When the span order wraps round the lap, the step is measured through the finish
            // line as TrackDistance - ds + de.
            if (prevSpan > nextSpan && ss<0) {
                ss = TrackDistance - ds + de;
            }

            float t = d0 / (d0 - d1);
            // When d0 equals d1, t is NaN or infinite; a NaN t leaves the start distance
            // unchanged.
            if (!float.IsNaN(t))
            {
                ret += t * ss;
            }
            ret = MathHelpers.Wrap(ret, TrackDistance);
            if (float.IsNaN(ret))
                throw new Exception(string.Format("LapDistance is Nan - d0={0} d1={1} de={2} ds={3} PrevSpan={4} NextSpan={5}", d0, d1, de, ds, prevSpan, nextSpan ));
            return ret;
        }

        /// <summary>
        /// Packs the span's current racing line, index (stored as a short) and radius into a
        /// RacingSpan.
        /// </summary>
        public RacingSpan CreateRacingSpan(int spanIndex)
        {
            return new RacingSpan
            {
                Line = GetSpanRacingLine(spanIndex),
                TrackSpan = (short)spanIndex,
                Radius = GetSpan(spanIndex).Radius,
            };
        }

        /// <summary>
        /// A negative d1 means position is already past nextSpan, so the pair moves forward to
        /// nextSpan and nextNextSpan. Otherwise prevSpan and nextSpan are used. The progress is the
        /// zero-crossing fraction: with d0 = 3 and d1 = 1, it is 0.75 between prevSpan and
        /// nextSpan.
        /// </summary>
        public void PickClosestSpansFromWorldPos(HVector2 worldPos2d, int prevSpan, int nextSpan, int nextNextSpan, out int span0, out int span1, out float progressBetweenSpans)
        {
            float d0 = GetDistanceToSpan(prevSpan, worldPos2d);
            float d1 = GetDistanceToSpan(nextSpan, worldPos2d);
            float d2 = GetDistanceToSpan(nextNextSpan, worldPos2d);

            if (d1 < 0)
            {
                // Between current span and next span, use those
                span0 = nextSpan;
                span1 = nextNextSpan;
                progressBetweenSpans = d1 / (d1 - d2);
            }
            else
            {
                // Between previous span and current span - use those
                span0 = prevSpan;
                span1 = nextSpan;
                progressBetweenSpans = d0 / (d0 - d1);
            }
        }

        /// <summary>
        /// Relies on Bake storing every pit span after the main-loop spans.
        /// </summary>
        public bool IsSpanInPitLane(int spanIndex)
        {
            return spanIndex >= NumMainLoopSpans;
        }
    }
}
