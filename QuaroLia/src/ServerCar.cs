using System;
using System.Collections.Generic;
using System.Linq;
using QuaroLia.Helpers;
using QuaroLia.Messages;
using UnityEngineNetStandard;

namespace QuaroLia
{
    /// <summary>
    /// One car of a ServerRace: its place on the track's spans, its driver (the racing line,
    /// braking, overtaking, pit stops) and its race state (laps, tyres, fuel, damage, qualifying
    /// runs). Speeds are in metres per second, distances in metres, yaw in radians about the up
    /// axis with forward = (sin yaw, cos yaw) on the ground plane.
    /// </summary>
    public class ServerCar : ICar
    {
        /// <summary>
        /// Which sides of a span other cars occupy.
        /// </summary>
        [Flags]
        public enum SpanBlockers : byte
        {
            None = 0,
            Left = 1,
            Right = 2,
        }

        #region Constants

        private const float k_carHalfWidth = 1.0f;
        private const float k_carRadius = 1.5f;
        private const float k_gravity = 9.81f;
        private const float k_kphToMs = 1f / 3.6f;
        private const float k_baseTopSpeedKph = 340f;
        private const float k_baseGrip = 2.5f;
        // Span.Radius 1 is a straight; below that it is the corner radius over this many metres.
        private const float k_radiusScale = 250f;
        private const float k_overtakeLookAhead = 20f;
        private const float k_finishedSpeedScale = 0.6f;
        private const float k_boostScale = 1.2f;
        private const float k_aiPitTyreCondition = 0.2f;
        private const int k_maxQualifyingTyres = 4;

        #endregion

        #region Fields

        private ServerRace m_race;
        private CarStats m_stats;
        private DriverStats m_driver;
        private readonly RacingLine m_racingLine = new RacingLine();

        private HVector2 m_position;
        private float m_yaw;
        private float m_speed;
        private float m_acceleration;
        private float m_yawRate;
        private float m_yawAcceleration;
        private float m_targetSpeed;
        private float m_line = 0.5f;
        private float m_targetLine = 0.5f;
        private float m_distanceDelta;
        private WheelSurface m_surface = WheelSurface.TrackDry;
        private AITrackWetness m_qualifyingWetness;

        private bool m_parked;
        private bool m_isRacing;
        private bool m_crossedLine;
        private bool m_crossedInPit;
        private float m_lapDistance;
        private float m_startTrackDistance;
        private int m_sector;
        private float m_lapTimer;
        private float m_paceScale = 1f;

        private float m_tyreCondition = 1f;
        private float m_fuel;
        private float m_health;
        private float m_damageCooldown;
        private bool m_boostUsed;
        private ERetiredState m_retiredState;
        private float m_removeTimer;
        private float m_stuckTimer;

        private int m_pitBoxSpan = -1;
        private float m_pitTimer;
        private bool m_pitStopDone;

        private bool m_timedLap;
        private int m_qualifyingTyre;
        private int m_lapsOnTyre;
        private readonly List<float>[] m_qualifyingTimes = new List<float>[k_maxQualifyingTyres];

        #endregion

        #region Identity

        public int CarIndex { get; private set; }
        public int DriverIndex { get; private set; }
        public int TeamIndex { get; set; }
        public Team Team { get; set; }
        public ECarType Type { get; set; }
        public bool IsSafetyCar => Type == ECarType.SafetyCar;
        public bool IsAI => Type == ECarType.AI;
        public bool IsPlayer => Type == ECarType.Player;
        public bool IsPlayerOrRival => Type == ECarType.Player || Type == ECarType.AIBot;

        #endregion

        #region Race state

        public int RaceRank { get; set; }
        public int QualifyingRank { get; set; }
        public float GapTime { get; set; }
        public int CurrentLap { get; private set; }
        public bool FinishedRace { get; set; }
        public bool Retired { get; private set; }
        public bool WaitingToBeRemoved { get; private set; }
        public bool RemovedFromTrack { get; private set; }
        public bool ComponentBreakdown { get; private set; }
        public bool Braking { get; private set; }
        public bool Skidding { get; private set; }
        public EPitState PitState { get; private set; }
        public ETyreType CurrentTyres { get; set; }
        public ETyreType NextPitTyres { get; set; }
        public bool PittingThisLap { get; set; }
        public EDrivingStyle DrivingStyle { get; set; }

        /// <summary>
        /// The car's boost for this race; equipping one marks it active and the one it replaces
        /// inactive.
        /// </summary>
        public BoostRaceData Boost
        {
            get { return m_boost; }
            set
            {
                if (m_boost != null)
                    m_boost.IsActive = false;
                m_boost = value;
                if (m_boost != null)
                    m_boost.IsActive = true;
            }
        }
        private BoostRaceData m_boost;

        /// <summary>
        /// Points earned by the final race rank; nothing for a car that did not finish.
        /// </summary>
        public int Score => FinishedRace && !Retired ? m_race.Rules.GetScoreForRank(RaceRank) : 0;

        #endregion

        #region Track position

        public int PrevPrevSpan { get; private set; }
        public int PrevSpan { get; private set; }
        public int NextSpan { get; private set; }
        public int NextNextSpan { get; private set; }
        public bool InPitLane => Layout.IsSpanInPitLane(NextSpan);
        public float TrackSpeed => m_speed;

        /// <summary>
        /// Distance covered in the session: completed laps plus the distance into this lap.
        /// </summary>
        public float TrackDistance => (CurrentLap - 1) * Layout.TrackDistance + m_lapDistance;
        public float LapProgress => m_lapDistance / Layout.TrackDistance;

        private TrackLayout Layout => m_race.TrackLayout;
        private GameRules Rules => m_race.Rules;

        #endregion

        #region Qualifying state

        public bool IsQualifying { get; private set; }
        public bool HasFinishedQualifyingRuns { get; private set; }
        public bool DidQualify => BestQualifyingLapTime > 0f;

        /// <summary>
        /// The best lap on the tyres that suit the qualifying weather: wets in the wet, else the
        /// better of soft and hard; 0 without a time.
        /// </summary>
        public float BestQualifyingLapTime
        {
            get
            {
                if (m_race.Weather.QualifyingWetness == AITrackWetness.Wet)
                    return bestTime(ETyreType.Wet);
                float soft = bestTime(ETyreType.Soft);
                float hard = bestTime(ETyreType.Hard);
                if (soft <= 0f || hard <= 0f)
                    return HMathf.Max(soft, hard);
                return HMathf.Min(soft, hard);
            }
        }

        #endregion

        #region Setup

        /// <summary>
        /// Registers the car with the race's car manager, which gives it its CarIndex.
        /// </summary>
        public void Init(ServerRace race, int driverIndex, CarStats stats)
        {
            m_race = race;
            m_stats = stats;
            DriverIndex = driverIndex;
            m_driver = driverIndex == 0 ? stats.m_driver1 : stats.m_driver2;
            DrivingStyle = EDrivingStyle.Neutral;
            CurrentTyres = ETyreType.Soft;
            m_health = Rules.DamageSetup.Health;
            for (int i = 0; i < m_qualifyingTimes.Length; i++)
                m_qualifyingTimes[i] = new List<float>();
            CarIndex = race.Cars.Register(this);
        }

        /// <summary>
        /// Parks the car in its pit box, ready to drive its qualifying runs.
        /// </summary>
        public void SetupQualifying()
        {
            resetState();
            parkInPitBox();
            IsQualifying = true;
            HasFinishedQualifyingRuns = false;
            foreach (var times in m_qualifyingTimes)
                times.Clear();
            m_timedLap = false;
            m_lapsOnTyre = 0;
            m_qualifyingTyre = (int)ETyreType.None;
            nextQualifyingTyre();
        }

        /// <summary>
        /// Parks the safety car in its pit box.
        /// </summary>
        public void SetupSafety()
        {
            resetState();
            parkInPitBox();
            // Parked, it is a lap down, so no car counts it as ahead.
            CurrentLap = 0;
        }

        /// <summary>
        /// Puts the car on its grid slot (by qualifying rank) with a full tank, fresh tyres and no
        /// damage.
        /// </summary>
        public void SetupRace()
        {
            resetState();
            IsQualifying = false;
            m_isRacing = true;

            int gridSlot = QualifyingRank > 0 ? QualifyingRank : CarIndex;
            Layout.GetGridPositionAndRotation(gridSlot, out HVector3 position, out HQuaternion rotation);
            // The grid rotation only turns about the up axis.
            placeAt(MathHelpers.Vector3dTo2d(position), 2f * (float)Math.Atan2(rotation.y, rotation.w), Layout.GetSpanFromPosition(MathHelpers.Vector3dTo2d(position)));

            // A grid slot behind the line starts on lap 0, so crossing the line begins lap 1.
            CurrentLap = m_lapDistance > Layout.TrackDistance * 0.5f ? 0 : 1;
            m_startTrackDistance = TrackDistance;
            m_sector = sectorAt(m_lapDistance);
            RaceRank = gridSlot;
            if (CurrentTyres == ETyreType.None)
                CurrentTyres = ETyreType.Soft;

            // Enough fuel for the race distance from the grid slot, plus the driver's and boost's
            // extra.
            float boostScale = Boost != null && Boost.RemainingUses > 0 ? k_boostScale : 1f;
            float lapsToGo = m_race.LapCount + (CurrentLap == 0 ? 1f - LapProgress : -LapProgress);
            m_fuel = lapsToGo + Rules.GetExtraDriverFuel(1f + Rules.DriverFuelUseScale.Lerp(driverT(m_driver.FuelUse)), boostScale);
        }

        private void resetState()
        {
            m_speed = 0f;
            m_targetSpeed = 0f;
            m_parked = false;
            m_isRacing = false;
            m_crossedLine = false;
            m_lapTimer = 0f;
            m_paceScale = 1f;
            m_tyreCondition = 1f;
            m_health = Rules.DamageSetup.Health;
            m_damageCooldown = 0f;
            m_boostUsed = false;
            m_removeTimer = 0f;
            m_stuckTimer = 0f;
            m_pitTimer = 0f;
            m_pitStopDone = false;
            var box = Layout.TrackPoints.FirstOrDefault(p => p.Type == pitBoxType());
            m_pitBoxSpan = box != null ? box.FirstSpan : Layout.FirstSpanInPit;
            m_retiredState = ERetiredState.None;
            Retired = false;
            WaitingToBeRemoved = false;
            RemovedFromTrack = false;
            FinishedRace = false;
            ComponentBreakdown = false;
            PitState = EPitState.None;
            PittingThisLap = false;
            NextPitTyres = ETyreType.None;
            CurrentLap = 1;
        }

        /// <summary>
        /// Player teams use the player boxes, AI teams the team boxes in team order, the safety car
        /// its own.
        /// </summary>
        private AITrackPoint.EType pitBoxType()
        {
            if (IsSafetyCar)
                return AITrackPoint.EType.PitSafety;
            if (TeamIndex < 2)
                return TeamIndex == 0 ? AITrackPoint.EType.PitPlayer1 : AITrackPoint.EType.PitPlayer2;
            return AITrackPoint.EType.PitTeam1 + HMathf.Clamp(TeamIndex - 2, 0, 9);
        }

        private void parkInPitBox()
        {
            Span span = Layout.GetSpan(m_pitBoxSpan);
            HVector2 forward = -span.Fwd2d;
            placeAt(span.GetPosition2d(0.5f), (float)Math.Atan2(forward.x, forward.y), m_pitBoxSpan);
            m_parked = true;
        }

        /// <summary>
        /// Moves the car to a position and yaw, with spans that bracket it starting the search
        /// from hintSpan.
        /// </summary>
        private void placeAt(HVector2 position, float yaw, int hintSpan)
        {
            m_position = position;
            m_yaw = yaw;
            NextSpan = hintSpan;
            PrevSpan = Layout.GetPrevSpan(hintSpan, Layout.IsSpanInPitLane(hintSpan));
            // A span the car has already passed measures negative.
            if (Layout.GetDistanceToSpan(NextSpan, position) < 0f)
            {
                PrevSpan = NextSpan;
                NextSpan = Layout.getNextSpan(NextSpan, PittingThisLap);
            }
            PrevPrevSpan = Layout.GetPrevSpan(PrevSpan, Layout.IsSpanInPitLane(PrevSpan));
            NextNextSpan = Layout.getNextSpan(NextSpan, PittingThisLap);
            m_lapDistance = Layout.GetTrackDistanceFromPosition(PrevSpan, NextSpan, m_position);
            m_line = m_targetLine = HMathf.Clamp01(Layout.GetLRCoordinateOnSpan(NextSpan, m_position));
        }

        /// <summary>
        /// Moves the car to where a tick has it: position, yaw and spans, and takes the speed, pit
        /// and race state, tyres and driving style it moves by.
        /// </summary>
        public void MoveTo(CarTickFast tick)
        {
            NextPitTyres = tick.NextTyres;
            PittingThisLap = NextPitTyres != ETyreType.None;
            placeAt(new HVector2(tick.WorldPosX, tick.WorldPosY), tick.Yaw, tick.NextSpan);
            m_speed = m_targetSpeed = new HVector2(tick.VelocityX, tick.VelocityY).Length();
            PitState = tick.PitState;
            m_retiredState = tick.RetiredState;
            Retired = m_retiredState != ERetiredState.None;
            RemovedFromTrack = m_retiredState == ERetiredState.RemovedFromTrack;
            WaitingToBeRemoved = Retired && !RemovedFromTrack;
            FinishedRace = tick.FinishedRace;
            ComponentBreakdown = tick.ComponentBreakdown;
            CurrentTyres = tick.CurrentTyres;
            m_tyreCondition = tick.TyreCondition / 127f;
            DrivingStyle = tick.DrivingStyle;
        }

        #endregion

        #region Physics

        /// <summary>
        /// Counts down a retired car's time on track, and crashes a racing car that has been stuck.
        /// </summary>
        public void UpdateTrackRemoval(float dt)
        {
            if (WaitingToBeRemoved)
            {
                m_removeTimer += dt;
                if (m_removeTimer >= Rules.TimeToRemoveRetiredCar)
                {
                    WaitingToBeRemoved = false;
                    RemovedFromTrack = true;
                    m_retiredState = ERetiredState.RemovedFromTrack;
                }
                return;
            }

            bool canBeStuck = m_isRacing && !Retired && !FinishedRace && !IsSafetyCar && !InPitLane && m_race.Mode == RaceMode.Race;
            m_stuckTimer = canBeStuck && m_speed < 1f ? m_stuckTimer + dt : 0f;
            if (m_stuckTimer >= Rules.TimeToCrashStuckCar)
                Crash();
        }

        /// <summary>
        /// Moves the speed towards the driver's target with the car's acceleration or braking, and
        /// the car along its heading.
        /// </summary>
        public void UpdatePhysicsA(float dt)
        {
            m_distanceDelta = 0f;
            if (RemovedFromTrack || m_parked)
            {
                m_speed = 0f;
                return;
            }

            float previousSpeed = m_speed;
            Braking = m_speed > m_targetSpeed;
            if (Braking)
                m_speed = HMathf.Max(m_targetSpeed, m_speed - brakingDeceleration() * dt);
            else
                m_speed = HMathf.Min(m_targetSpeed, m_speed + acceleration() * dt);

            m_acceleration = (m_speed - previousSpeed) / dt;
            m_distanceDelta = m_speed * dt;
            m_position += Forward * m_distanceDelta;
            m_damageCooldown -= dt;
        }

        /// <summary>
        /// Keeps the car inside the walls of the span it is on, scrubbing speed on contact.
        /// </summary>
        public void CollideWithTrack()
        {
            if (RemovedFromTrack)
                return;
            Span span = Layout.GetSpan(NextSpan);
            pushOutOfWall(span.WallLeft);
            pushOutOfWall(span.WallRight);
        }

        private void pushOutOfWall(Plane2d wall)
        {
            float distance = wall.PointDistance(m_position);
            if (distance >= k_carHalfWidth)
                return;
            m_position += wall.Normal * (k_carHalfWidth - distance);
            m_speed *= 0.9f;
        }

        /// <summary>
        /// The other cars on the spans this car touches, one bit per CarIndex.
        /// </summary>
        public uint GetOverlapCars()
        {
            if (RemovedFromTrack)
                return 0;
            uint cars = Layout.GetSpanCars(PrevSpan) | Layout.GetSpanCars(NextSpan) | Layout.GetSpanCars(NextNextSpan);
            return cars & ~(1u << CarIndex);
        }

        /// <summary>
        /// Pushes two touching cars apart; the car behind loses its extra speed and, above the
        /// damage threshold, health. Nothing happens when other is null or not touching.
        /// </summary>
        public void CollideWithCar(ServerCar other)
        {
            if (other == null || other == this || !collides(this) || !collides(other) || InPitLane != other.InPitLane)
                return;
            HVector2 offset = other.m_position - m_position;
            float distance = offset.Length();
            if (distance >= 2f * k_carRadius)
                return;

            HVector2 normal = distance > 1e-3f ? offset / distance : Forward;
            HVector2 push = normal * ((2f * k_carRadius - distance) * 0.5f);
            m_position -= push;
            other.m_position += push;

            ServerCar behind = TrackDistance < other.TrackDistance ? this : other;
            ServerCar ahead = behind == this ? other : this;
            float impactKph = HMathf.Abs(behind.m_speed - ahead.m_speed) / k_kphToMs;
            behind.m_speed = HMathf.Min(behind.m_speed, ahead.m_speed);
            behind.takeDamage(impactKph);
            ahead.takeDamage(impactKph);
        }

        private static bool collides(ServerCar car)
        {
            return !car.IsSafetyCar && !car.RemovedFromTrack && !car.m_parked;
        }

        private void takeDamage(float impactKph)
        {
            CarDamage damage = Rules.DamageSetup;
            if (impactKph < damage.MinDamageThreshold || m_damageCooldown > 0f || !m_isRacing)
                return;
            float styleScale = DrivingStyle == EDrivingStyle.Attack ? damage.AttackModeDamageScale : 1f;
            m_health -= impactKph * damage.ImpactDamageScale * styleScale;
            m_damageCooldown = damage.CooldownDuration;
            if (m_health <= 0f)
                Crash();
        }

        /// <summary>
        /// Moves the car's spans on once it has passed NextSpan, and works out its distance into
        /// the lap.
        /// </summary>
        public void UpdatePhysicsB(float dt)
        {
            if (RemovedFromTrack)
                return;
            for (int i = 0; i < 4; i++)
            {
                Layout.PickClosestSpansFromWorldPos(m_position, PrevSpan, NextSpan, NextNextSpan, out int span0, out int span1, out float progress);
                if (span0 != NextSpan)
                    break;
                PrevPrevSpan = PrevSpan;
                PrevSpan = NextSpan;
                NextSpan = NextNextSpan;
                // Crossing the start line, on the main loop or in the pit lane, ends a lap.
                if (PrevSpan == Layout.GetStartLineSpan() || PrevSpan == Layout.GetPitLaneStartLineSpan())
                {
                    m_crossedLine = true;
                    m_crossedInPit = Layout.IsSpanInPitLane(PrevSpan);
                }
                NextNextSpan = Layout.getNextSpan(NextSpan, PittingThisLap);
            }
            NextNextSpan = Layout.getNextSpan(NextSpan, PittingThisLap);
            m_lapDistance = Layout.GetTrackDistanceFromPosition(PrevSpan, NextSpan, m_position);
        }

        /// <summary>
        /// Works out what the wheels are on: the track (dry, damp or wet by the track's wetness),
        /// or beyond its edge the kerb and asphalt run-off, then gravel, then grass.
        /// </summary>
        public void UpdateWheels(float dt)
        {
            if (RemovedFromTrack)
                return;
            Span span = Layout.GetSpan(NextSpan);
            span.GetKerbLeft(out Plane2d innerLeft, out Plane2d outerLeft, out Plane2d asphaltLeft, out Plane2d gravelLeft, Layout);
            span.GetKerbRight(out Plane2d innerRight, out Plane2d outerRight, out Plane2d asphaltRight, out Plane2d gravelRight, Layout);

            AITrackWetness wetness = IsQualifying ? m_qualifyingWetness : m_race.Weather.Wetness;
            WheelSurface track = (WheelSurface)(int)wetness;
            if (Layout.IsSpanInPitLane(NextSpan) || (innerLeft.PointDistance(m_position) >= 0f && innerRight.PointDistance(m_position) >= 0f))
                m_surface = track;
            else if (outerLeft.PointDistance(m_position) >= 0f && outerRight.PointDistance(m_position) >= 0f)
                m_surface = track;
            else if (asphaltLeft.PointDistance(m_position) >= 0f && asphaltRight.PointDistance(m_position) >= 0f)
                m_surface = track;
            else if (gravelLeft.PointDistance(m_position) >= 0f && gravelRight.PointDistance(m_position) >= 0f)
                m_surface = WheelSurface.Gravel;
            else
                m_surface = WheelSurface.Grass;
        }

        public void SetQualifyingWetness(AITrackWetness wetness)
        {
            m_qualifyingWetness = wetness;
        }

        private HVector2 Forward => new HVector2((float)Math.Sin(m_yaw), (float)Math.Cos(m_yaw));

        #endregion

        #region Performance

        private static float componentT(int stat) => HMathf.Clamp01(stat / (float)ComponentStats.k_maxStat);
        private static float driverT(int stat) => HMathf.Clamp01(stat / (float)DriverStats.k_maxStat);

        private float averageComponent(Func<ComponentStats, int> stat)
        {
            var components = new[] { m_stats.m_brakes, m_stats.m_engine, m_stats.m_gearbox, m_stats.m_rearWing, m_stats.m_frontWing, m_stats.m_suspension };
            return componentT((int)components.Average(stat));
        }

        private float degradation => ComponentBreakdown ? Rules.Reliability.DegradationFactor : 1f;

        /// <summary>
        /// Interpolates a curve sampled at 100 to 400 kph through 0 at 0 kph, carrying the last
        /// slope on past 400.
        /// </summary>
        private static float sampleKph(KphValue curve, float kph)
        {
            if (kph <= 100f)
                return curve.Kph_100 * kph / 100f;
            if (kph <= 200f)
                return HMathf.Lerp(curve.Kph_100, curve.Kph_200, (kph - 100f) / 100f);
            if (kph <= 300f)
                return HMathf.Lerp(curve.Kph_200, curve.Kph_300, (kph - 200f) / 100f);
            return curve.Kph_300 + (curve.Kph_400 - curve.Kph_300) * (kph - 300f) / 100f;
        }

        /// <summary>
        /// The gearing curves give the seconds to reach each speed from rest; the acceleration at a
        /// speed is the slope of the two curves averaged, scaled by the engine and driving style.
        /// </summary>
        private float acceleration()
        {
            float kph = m_speed / k_kphToMs;
            float secondsPer10Kph = 0.5f * (sampleKph(Rules.GearingAccel, kph + 10f) - sampleKph(Rules.GearingAccel, kph)
                                          + sampleKph(Rules.GearingSpeed, kph + 10f) - sampleKph(Rules.GearingSpeed, kph));
            float power = Rules.ComponentPowerAcceleration.Lerp(averageComponent(c => c.Power)) * Rules.DrivingStylePowerScale.GetValueForDrivingStyle(DrivingStyle);
            return 10f * k_kphToMs / HMathf.Max(secondsPer10Kph, 0.01f) * power * degradation;
        }

        /// <summary>
        /// The braking curve gives the seconds to stop from each speed; the better the brakes, the
        /// quicker, and the less grip, the slower.
        /// </summary>
        private float brakingDeceleration()
        {
            float kph = HMathf.Max(m_speed / k_kphToMs, 100f);
            float deceleration = kph * k_kphToMs / sampleKph(Rules.Braking, kph);
            return deceleration * (1f + Rules.ComponentGripBraking.Lerp(averageComponent(c => c.Grip))) * HMathf.Min(1f, tyreFriction(m_surface));
        }

        private float topSpeed(float radius)
        {
            float styleScale = 1f + (Rules.DrivingStylePowerScale.GetValueForDrivingStyle(DrivingStyle) - 1f) * 0.25f;
            return k_baseTopSpeedKph * k_kphToMs * Rules.ComponentPowerTopSpeed.Lerp(averageComponent(c => c.Power)) * styleScale * degradation / aero(Rules.Drag, radius);
        }

        private static float aero(AerodynamicsValue value, float radius)
        {
            if (radius < 0.15f)
                return value.TightCorners;
            if (radius < 0.35f)
                return value.Corners;
            if (radius < 0.65f)
                return value.Neutral;
            if (radius < 0.95f)
                return value.Straights;
            return value.LongStraights;
        }

        /// <summary>
        /// Friction of the tyres on a surface, with wear, temperature and the driver's wet skill.
        /// </summary>
        private float tyreFriction(WheelSurface surface)
        {
            TyreValue friction;
            switch (surface)
            {
                case WheelSurface.TrackDamp:
                    friction = Rules.TyreFrictionTrackDamp;
                    break;
                case WheelSurface.TrackWet:
                    friction = Rules.TyreFrictionTrackWet;
                    break;
                case WheelSurface.Gravel:
                    friction = Rules.TyreFrictionGravel;
                    break;
                case WheelSurface.Grass:
                    friction = Rules.TyreFrictionGrass;
                    break;
                default:
                    friction = Rules.TyreFrictionTrackDry;
                    break;
            }
            ETyreType tyres = CurrentTyres == ETyreType.None ? ETyreType.Soft : CurrentTyres;
            float value = friction.GetValueForTyreType(tyres);
            value *= HMathf.Lerp(Rules.WornTyreFrictionScale.GetValueForTyreType(tyres), 1f, m_tyreCondition);
            if (surface == WheelSurface.TrackDamp || surface == WheelSurface.TrackWet)
                value *= 1f + Rules.DriverWetnessGripScale.Lerp(driverT(m_driver.WetnessAbility));
            return value;
        }

        /// <summary>
        /// The fastest the car can take a span: its top speed there, or the speed its grip holds
        /// round the span's corner radius.
        /// </summary>
        private float spanMaxSpeed(Span span, WheelSurface surface)
        {
            float max = topSpeed(span.Radius);
            if (span.Radius < 0.99f)
            {
                float cornerRadius = HMathf.Max(span.Radius * k_radiusScale, 5f);
                float grip = k_baseGrip * tyreFriction(surface) * aero(Rules.Downforce, span.Radius)
                             * Rules.TyreWearAndGripAtTemperature(m_race.Weather.CurrentTemperature)
                             * Rules.DrivingStyleGripScale.GetValueForDrivingStyle(DrivingStyle)
                             * Rules.ComponentGripGrip.Lerp(averageComponent(c => c.Grip)) * degradation;
                MinMax01 aeroRange = span.Radius < 0.35f ? Rules.ComponentAeroNarrowCornersSpeed : Rules.ComponentAeroWideCornersSpeed;
                float corner = (float)Math.Sqrt(grip * k_gravity * cornerRadius) * aeroRange.Lerp(averageComponent(c => c.Aero)) * Rules.DefaultCorneringSpeedScale;
                max = HMathf.Min(max, corner);
            }
            return max * m_paceScale;
        }

        #endregion

        #region Driver

        /// <summary>
        /// The driver: counts laps and sectors, looks along the racing line for corners and cars,
        /// picks a speed and a line, and runs the race strategy (fuel, tyres, pit stops).
        /// </summary>
        public void RaceUpdate(float dt)
        {
            if (RemovedFromTrack)
                return;
            m_lapTimer += dt;
            updateLapAndSectors();
            if (m_parked && !IsQualifying && !(IsSafetyCar && safetyCarDeployed()))
                return;
            // The safety car goes out on the leader's lap; the pit lane's line puts it a lap on,
            // ahead of the leader.
            if (m_parked && IsSafetyCar)
                CurrentLap = m_race.Cars.GetCarAtRaceRank(1).CurrentLap;
            m_parked = false;

            if (m_isRacing)
                updateRaceStrategy(dt);
            // The safety car goes back to its box once no broken-down car is left on track.
            if (IsSafetyCar && m_race.SafetyCarState == ServerRace.ESafetyCarState.Racing && m_race.BrokenDownCarsOnTrack == 0 && !InPitLane)
                PittingThisLap = true;
            if (!InPitLane)
                m_pitStopDone = false;
            checkPitBox();
            if (PitState != EPitState.None)
            {
                updatePitStop(dt);
                return;
            }

            updateRacingLine();
            float target = HMathf.Min(lookAheadSpeed(), spanLimit(NextSpan, m_surface));
            target = overtakeOrFollow(target);
            if (Retired || (FinishedRace && InPitLane))
                target = 0f;
            else if (FinishedRace)
                target *= k_finishedSpeedScale;
            m_targetSpeed = target;
            Skidding = m_surface == WheelSurface.Gravel || m_surface == WheelSurface.Grass || m_speed > target * 1.1f;

            // Ease the line towards the target at the driver's smoothness, then steer at a point
            // on it a little ahead, further at speed.
            float smoothness = Rules.DriverSmoothnessScale.Lerp(driverT(m_driver.Smoothness));
            m_line = m_line + HMathf.Clamp(m_targetLine - m_line, -smoothness * dt, smoothness * dt);
            int steerIndex = HMathf.Clamp((int)(m_speed * 0.3f / TrackLayout.kSpanSpacing), 1, 6);
            Span steerSpan = Layout.GetSpan(m_racingLine.GetSpanIndex(steerIndex));
            HVector2 toTarget = steerSpan.GetPosition2d(steerSpan.ClampLine(m_line, k_carHalfWidth)) - m_position;
            if (toTarget.LengthSquared() > 1e-4f)
            {
                float yaw = (float)Math.Atan2(toTarget.x, toTarget.y);
                float yawRate = (MathHelpers.WrapYaw(yaw - m_yaw + HMathf.PI) - HMathf.PI) / dt;
                m_yawAcceleration = (yawRate - m_yawRate) / dt;
                m_yawRate = yawRate;
                m_yaw = yaw;
            }
        }

        private bool safetyCarDeployed()
        {
            return m_race.SafetyCarState == ServerRace.ESafetyCarState.LeavingPit || m_race.SafetyCarState == ServerRace.ESafetyCarState.Racing;
        }

        /// <summary>
        /// Fills the racing line with the spans ahead, the route through the pits when pitting,
        /// the speed each allows and the sides other cars take.
        /// </summary>
        private void updateRacingLine()
        {
            AITrackWetness wetness = IsQualifying ? m_qualifyingWetness : m_race.Weather.Wetness;
            WheelSurface surface = (WheelSurface)(int)wetness;
            int spanIndex = NextSpan;
            for (int i = 0; i < RacingLine.k_length; i++)
            {
                RacingSpan racingSpan = Layout.CreateRacingSpan(spanIndex);
                racingSpan.MaxSpeed = spanLimit(spanIndex, surface);
                racingSpan.Blocked = blockersOn(spanIndex);
                m_racingLine.Set(i, racingSpan);
                spanIndex = Layout.getNextSpan(spanIndex, PittingThisLap);
            }
            m_targetLine = m_racingLine.GetLine(3);
        }

        /// <summary>
        /// The span's max speed within the pit lane, safety car and pit box limits.
        /// </summary>
        private float spanLimit(int spanIndex, WheelSurface surface)
        {
            float maxSpeed = spanMaxSpeed(Layout.GetSpan(spanIndex), surface);
            if (Layout.IsSpanInPitLane(spanIndex))
                maxSpeed = HMathf.Min(maxSpeed, Rules.PitLaneMaxSpeed);
            if (PittingThisLap && spanIndex == m_pitBoxSpan && !m_pitStopDone)
                maxSpeed = 0f;
            if (IsSafetyCar)
            {
                // Leaving its box it keeps to the pit lane's limit, to come out ahead of the leader.
                if (m_race.SafetyCarState == ServerRace.ESafetyCarState.Racing)
                    maxSpeed = HMathf.Min(maxSpeed, Rules.SafetyCarMaxSpeed);
            }
            else if (m_race.IsSafetyCarActive && m_isRacing)
                maxSpeed = HMathf.Min(maxSpeed, Rules.SafetyCarActiveRaceMaxSpeed);
            return maxSpeed;
        }

        private SpanBlockers blockersOn(int spanIndex)
        {
            SpanBlockers blockers = SpanBlockers.None;
            uint cars = Layout.GetSpanCars(spanIndex) & ~(1u << CarIndex);
            for (int i = 0; cars != 0; i++, cars >>= 1)
            {
                if ((cars & 1) == 0)
                    continue;
                ServerCar car = m_race.Cars.GetCar(i);
                if (car.RemovedFromTrack)
                    continue;
                blockers |= car.m_line < 0.5f ? SpanBlockers.Left : SpanBlockers.Right;
            }
            return blockers;
        }

        /// <summary>
        /// The highest speed from which the car can still brake for every span ahead.
        /// </summary>
        private float lookAheadSpeed()
        {
            float deceleration = brakingDeceleration() * Rules.DefaultBrakingThreshold;
            float best = float.MaxValue;
            HVector2 from = m_position;
            float distance = 0f;
            for (int i = 0; i < RacingLine.k_length; i++)
            {
                HVector2 spanPosition = Layout.GetSpan(m_racingLine.GetSpanIndex(i)).GetPosition2d(0.5f);
                distance += HVector2.Distance(from, spanPosition);
                from = spanPosition;
                float maxSpeed = m_racingLine.GetMaxSpeed(i);
                best = HMathf.Min(best, (float)Math.Sqrt(maxSpeed * maxSpeed + 2f * deceleration * HMathf.Max(0f, distance - TrackLayout.kSpanSpacing * 0.5f)));
            }
            return best;
        }

        /// <summary>
        /// With a slower car ahead, the driver passes on the free side of the span ahead, the side
        /// away from that car first, if fast enough to (by the driver's overtaking skill), else
        /// follows at its speed; a car being caught moves across to block by its driver's
        /// aggressiveness.
        /// </summary>
        private float overtakeOrFollow(float target)
        {
            bool avoiding = m_isRacing && TrackDistance - m_startTrackDistance > Layout.DriveStraightAtStartDistance;
            if (!avoiding || IsSafetyCar)
                return target;

            float lookAhead = k_overtakeLookAhead * Rules.DrivingStyleOvertakeDistance.GetValueForDrivingStyle(DrivingStyle);
            ServerCar ahead = nearestCar(m_racingLine.GetSpanIndex(0), lookAhead, true);
            if (ahead != null)
            {
                float fasterKph = (target - ahead.m_speed) / k_kphToMs;
                float neededKph = Rules.DriverOvertakingSpeedDelta.Lerp(1f - driverT(m_driver.Overtaking));
                bool stuckBehind = m_speed / k_kphToMs < Rules.AllowInefficientRoutesBelowThisSpeed;
                SpanBlockers blocked = m_racingLine.GetBlockers(0);
                SpanBlockers side = ahead.m_line < 0.5f ? SpanBlockers.Right : SpanBlockers.Left;
                if ((blocked & side) != 0)
                    side ^= SpanBlockers.Left | SpanBlockers.Right;
                if (!ahead.IsSafetyCar && (fasterKph > neededKph || stuckBehind) && (blocked & side) == 0)
                    m_targetLine = side == SpanBlockers.Left ? 0.2f : 0.8f;
                else
                    target = HMathf.Min(target, ahead.m_speed);
            }

            ServerCar behind = nearestCar(PrevSpan, lookAhead, false);
            if (behind != null && !behind.IsSafetyCar)
                m_targetLine = HMathf.Lerp(m_targetLine, behind.m_line, Rules.DriverBlockingAggressiveness.Lerp(driverT(m_driver.Blocking)));
            return target;
        }

        /// <summary>
        /// The closest other car on the track within range, walking the spans ahead or behind.
        /// </summary>
        private ServerCar nearestCar(int fromSpan, float range, bool forwards)
        {
            int span = fromSpan;
            for (float distance = 0f; distance < range; distance += TrackLayout.kSpanSpacing)
            {
                uint cars = Layout.GetSpanCars(span) & ~(1u << CarIndex);
                for (int i = 0; cars != 0; i++, cars >>= 1)
                {
                    ServerCar car = (cars & 1) != 0 ? m_race.Cars.GetCar(i) : null;
                    if (car != null && !car.RemovedFromTrack && !car.m_parked && (car.TrackDistance > TrackDistance) == forwards)
                        return car;
                }
                span = forwards ? Layout.getNextSpan(span, PittingThisLap) : Layout.GetPrevSpan(span, Layout.IsSpanInPitLane(span));
            }
            return null;
        }

        #endregion

        #region Laps and sectors

        private int sectorAt(float lapDistance)
        {
            if (lapDistance >= Layout.GetSectorEndPointDistance(TrackLayout.SECTOR_TWO))
                return TrackLayout.SECTOR_THREE;
            if (lapDistance >= Layout.GetSectorEndPointDistance(TrackLayout.SECTOR_ONE))
                return TrackLayout.SECTOR_TWO;
            return TrackLayout.SECTOR_ONE;
        }

        private void updateLapAndSectors()
        {
            float raceTime = m_race.m_elapsedRealTime;
            if (m_crossedLine)
            {
                m_crossedLine = false;
                onLineCrossed(raceTime);
                return;
            }

            // Sectors one and two end at their marker points; sector three ends at the line.
            if (m_sector < TrackLayout.SECTOR_THREE && sectorAt(m_lapDistance) > m_sector && m_lapDistance < Layout.TrackDistance * 0.99f)
            {
                if (CurrentLap >= 1 && !FinishedRace)
                    m_race.rpcCarHasFinishedSector(CarIndex, CurrentLap, m_sector, raceTime);
                m_sector++;
            }
        }

        private void onLineCrossed(float raceTime)
        {
            float lapTime = m_lapTimer;
            m_lapTimer = 0f;
            m_sector = TrackLayout.SECTOR_ONE;

            if (IsQualifying)
            {
                onQualifyingLine(lapTime);
                return;
            }
            if (IsSafetyCar)
                CurrentLap++;
            if (!m_isRacing || FinishedRace || Retired)
                return;

            if (CurrentLap >= 1)
            {
                m_race.rpcCarHasFinishedSector(CarIndex, CurrentLap, TrackLayout.SECTOR_THREE, raceTime);
                m_race.rpcCarHasFinishedLap(CarIndex, lapTime);
            }
            CurrentLap++;
            if (CurrentLap > m_race.LapCount)
                FinishedRace = true;
            pickLapPace();
        }

        /// <summary>
        /// A less consistent driver may drive a lap slower, by up to the consistency range.
        /// </summary>
        private void pickLapPace()
        {
            m_paceScale = 1f;
            if (Rules.ConsistencyEffectsLapTimes)
                m_paceScale -= (float)ServerRace.Rnd.NextDouble() * Rules.DriverLapTimeConsistencyRange.Lerp(1f - driverT(m_driver.Smoothness));
        }

        #endregion

        #region Race strategy

        private void updateRaceStrategy(float dt)
        {
            if (!m_boostUsed && Boost != null && Boost.RemainingUses > 0 && m_race.Mode == RaceMode.Race)
            {
                Boost.Used++;
                m_boostUsed = true;
            }
            if (Retired || FinishedRace || IsSafetyCar)
                return;

            float lapFraction = m_distanceDelta / Layout.TrackDistance;
            m_fuel -= Rules.GetFuelUsedPerLap(DrivingStyle) * lapFraction;
            if (m_fuel <= 0f)
            {
                m_fuel = 0f;
                retire(ERetiredState.OutOfFuel);
                return;
            }

            float boostScale = m_boostUsed ? k_boostScale : 1f;
            float tyreWearScale = 1f + Rules.DriverTyreWearScale.Lerp(driverT(m_driver.TyreUse));
            float range = Rules.GetTyreRangeMeters(CurrentTyres, DrivingStyle, tyreWearScale, boostScale);
            if (range > 0f)
                m_tyreCondition = HMathf.Max(0f, m_tyreCondition - m_distanceDelta * Rules.TyreWearAndGripAtTemperature(m_race.Weather.CurrentTemperature) / range);

            // Below the threshold, a worn-out car risks a breakdown each lap: reliable cars less.
            CarReliability reliability = Rules.Reliability;
            if (!ComponentBreakdown && m_tyreCondition < reliability.TyreBreakdownThreshold)
            {
                float chancePerLap = HMathf.Lerp(reliability.BadCarBreakdownChancePerLap, reliability.GoodCarBreakdownChancePerLap, averageComponent(c => c.Reliability))
                                     * (1f - m_tyreCondition / reliability.TyreBreakdownThreshold);
                if (ServerRace.Rnd.NextDouble() < chancePerLap * lapFraction)
                    ComponentBreakdown = true;
            }

            if (!IsPlayer)
                decidePitStop();
        }

        /// <summary>
        /// AI drivers pit for worn tyres, a breakdown, or tyres that don't suit the track's
        /// wetness, unless on the last lap.
        /// </summary>
        private void decidePitStop()
        {
            if (PittingThisLap || InPitLane || CurrentLap >= m_race.LapCount)
                return;
            AITrackWetness wetness = m_race.Weather.Wetness;
            bool onWets = CurrentTyres == ETyreType.Wet;
            bool wrongTyres = (wetness == AITrackWetness.Wet && !onWets) || (wetness == AITrackWetness.Dry && onWets);
            if (!wrongTyres && !ComponentBreakdown && m_tyreCondition >= k_aiPitTyreCondition)
                return;
            NextPitTyres = wetness == AITrackWetness.Wet ? ETyreType.Wet : (m_race.LapCount - CurrentLap > 2 ? ETyreType.Hard : ETyreType.Soft);
            PittingThisLap = true;
        }

        /// <summary>
        /// Stops in the pit box, changes tyres and repairs a breakdown over the car's pit stop
        /// time, then leaves on the new tyres.
        /// </summary>
        private void updatePitStop(float dt)
        {
            m_targetSpeed = 0f;
            m_speed = 0f;
            if (PitState == EPitState.Queueing)
                return;
            m_pitTimer -= dt;
            if (m_pitTimer > 0f)
                return;
            if (NextPitTyres != ETyreType.None)
            {
                CurrentTyres = NextPitTyres;
                m_tyreCondition = 1f;
            }
            ComponentBreakdown = false;
            PitState = EPitState.None;
            PittingThisLap = false;
            NextPitTyres = ETyreType.None;
        }

        /// <summary>
        /// Called each update: starts the stop once a pitting car has come to rest at its box, or
        /// queues there while its team-mate is serviced in the box they share.
        /// </summary>
        private void checkPitBox()
        {
            if (!PittingThisLap || m_pitStopDone || !InPitLane || m_speed > 0.5f)
                return;
            if (PrevSpan != m_pitBoxSpan && NextSpan != m_pitBoxSpan)
                return;
            if (m_race.Cars.GetTeamCars(TeamIndex).Any(c => c != this && (c.PitState == EPitState.TyreChange || c.PitState == EPitState.Repairing)))
            {
                PitState = EPitState.Queueing;
                return;
            }
            m_pitStopDone = true;
            if (IsSafetyCar)
            {
                PittingThisLap = false;
                m_parked = true;
                CurrentLap = 0;
                return;
            }
            float pitTime = m_stats.m_brakes.PitStopTime + m_stats.m_engine.PitStopTime + m_stats.m_gearbox.PitStopTime
                            + m_stats.m_rearWing.PitStopTime + m_stats.m_frontWing.PitStopTime + m_stats.m_suspension.PitStopTime;
            m_pitTimer = pitTime * (1f + (float)ServerRace.Rnd.NextDouble() * Rules.PitTimeRandomness);
            PitState = ComponentBreakdown ? EPitState.Repairing : EPitState.TyreChange;
            m_race.rpcBeginPitStop(CarIndex, NextPitTyres);
        }

        #endregion

        #region Retirement

        private void retire(ERetiredState state)
        {
            Retired = true;
            WaitingToBeRemoved = true;
            m_retiredState = state;
            m_targetSpeed = 0f;
        }

        /// <summary>
        /// The car stops where it is and waits to be removed from the track.
        /// </summary>
        public void Crash()
        {
            if (Retired)
                return;
            retire(ERetiredState.Crashed);
            m_speed = 0f;
        }

        public void ForfeitRace()
        {
            Retired = true;
            RemovedFromTrack = true;
            WaitingToBeRemoved = false;
            m_retiredState = ERetiredState.RemovedFromTrack;
        }

        #endregion

        #region Qualifying

        private void onQualifyingLine(float lapTime)
        {
            // The out lap from the pits is not timed: timing starts on the main straight.
            if (m_crossedInPit)
                return;
            if (m_timedLap)
            {
                m_qualifyingTimes[m_qualifyingTyre].Add(lapTime);
                m_lapsOnTyre++;
                if (m_lapsOnTyre >= qualifyingLaps((ETyreType)m_qualifyingTyre))
                    nextQualifyingTyre();
            }
            m_timedLap = IsQualifying;
            m_tyreCondition = 1f;
            pickLapPace();
        }

        private int qualifyingLaps(ETyreType tyres)
        {
            switch (tyres)
            {
                case ETyreType.Soft:
                    return Rules.QualifyingLapsSoft;
                case ETyreType.Hard:
                    return Rules.QualifyingLapsHard;
                case ETyreType.Wet:
                    return Rules.QualifyingLapsWet;
            }
            return 0;
        }

        /// <summary>
        /// Moves on to the next tyre that has laps to run; after the wets the car's runs are done
        /// and it stops where it is, so the next car can go.
        /// </summary>
        private void nextQualifyingTyre()
        {
            m_lapsOnTyre = 0;
            do
            {
                m_qualifyingTyre++;
            } while (m_qualifyingTyre <= (int)ETyreType.Wet && qualifyingLaps((ETyreType)m_qualifyingTyre) <= 0);

            if (m_qualifyingTyre > (int)ETyreType.Wet)
            {
                IsQualifying = false;
                HasFinishedQualifyingRuns = true;
                m_timedLap = false;
                m_parked = true;
                return;
            }
            CurrentTyres = (ETyreType)m_qualifyingTyre;
        }

        public List<float> GetQualifyingTimes(ETyreType tyreType)
        {
            return m_qualifyingTimes[(int)tyreType];
        }

        private float bestTime(ETyreType tyreType)
        {
            var times = m_qualifyingTimes[(int)tyreType];
            return times.Count > 0 ? times.Min() : 0f;
        }

        /// <summary>
        /// The run on tyre (ETyreType)i with its best time, 0 if it has none.
        /// </summary>
        public QualifyingRun GetQualifyingRun(int i)
        {
            return new QualifyingRun((ETyreType)i, bestTime((ETyreType)i));
        }

        /// <summary>
        /// Qualifies the car without driving: each tyre gets one time between the worst and best
        /// of timeRanges (worst/best for soft, hard, wet), nearer the best the more powerful the
        /// team and driver.
        /// </summary>
        public void FakeQualifyingResults(float[] timeRanges)
        {
            if (IsSafetyCar)
                return;
            float power = (m_stats.GetCarPowerLevel() + m_driver.PowerLevel) / (float)(CarStats.MaxLoadout().GetCarPowerLevel() + CarStats.MaxLoadout().m_driver1.PowerLevel);
            for (int tyre = 0; tyre < 3; tyre++)
            {
                float time = HMathf.Lerp(timeRanges[tyre * 2], timeRanges[tyre * 2 + 1], power);
                // A little spread so equal cars don't share a time.
                time *= 1f + (float)ServerRace.Rnd.NextDouble() * 0.005f;
                var times = m_qualifyingTimes[tyre + 1];
                times.Clear();
                times.Add(time);
            }
            // The car keeps the tyre of its best run, as a simulated qualifying leaves it.
            float best = BestQualifyingLapTime;
            CurrentTyres = bestTime(ETyreType.Wet) == best ? ETyreType.Wet : (bestTime(ETyreType.Hard) == best ? ETyreType.Hard : ETyreType.Soft);
            IsQualifying = false;
            HasFinishedQualifyingRuns = true;
        }

        #endregion

        #region Debug

        public void DebugSetLap(int lap)
        {
            CurrentLap = lap;
        }

        /// <summary>
        /// Moves the car to this distance into its lap, on the middle of the track.
        /// </summary>
        public void DebugSetTrackDistance(float distance)
        {
            Layout.GetWorldCoordinatesFromTrackCoordinates(HMathf.Clamp(distance, 0f, Layout.TrackDistance - 1f), 0.5f, out HVector3 position, out HQuaternion rotation);
            HVector2 position2d = MathHelpers.Vector3dTo2d(position);
            placeAt(position2d, 2f * (float)Math.Atan2(rotation.y, rotation.w), Layout.GetSpanFromPosition(position2d));
            m_sector = sectorAt(m_lapDistance);
        }

        public void DebugEliminateCar()
        {
            ForfeitRace();
        }

        #endregion

        #region Ticks

        public CarTickFast GetCarFastTick()
        {
            HVector2 velocity = Forward * m_speed;
            return new CarTickFast
            {
                index = (byte)CarIndex,
                Yaw = MathHelpers.WrapYaw(m_yaw),
                TyreCondition = (byte)HMathf.RoundToInt(m_tyreCondition * 127f),
                NextSpan = (short)NextSpan,
                WorldPosX = m_position.x,
                WorldPosY = m_position.y,
                VelocityX = velocity.x,
                VelocityY = velocity.y,
                ElapsedSectors = (byte)HMathf.Clamp((CurrentLap - 1) * TrackLayout.kNumberOfSectors + m_sector, 0, byte.MaxValue),
                CurrentTyres = CurrentTyres,
                NextTyres = NextPitTyres,
                DrivingStyle = DrivingStyle,
                PitState = PitState,
                RetiredState = m_retiredState,
                Braking = Braking,
                Skidding = Skidding,
                ComponentBreakdown = ComponentBreakdown,
                FinishedRace = FinishedRace,
                RaceRank = (byte)RaceRank,
            };
        }

        /// <summary>
        /// Fuel goes out in hundredths of a lap.
        /// </summary>
        public CarTickSlow GetSlowTick()
        {
            return new CarTickSlow
            {
                Index = (byte)CarIndex,
                Fuel = (ushort)HMathf.Clamp(HMathf.RoundToInt(m_fuel * 100f), 0, ushort.MaxValue),
                GapTime = GapTime,
            };
        }

        public CarTickAdjunct CreateTickAdjunct()
        {
            return new CarTickAdjunct
            {
                velocity = Forward * m_speed,
                acceleration = Forward * m_acceleration,
                momentum = Forward * m_speed,
                yaw_momentum = m_yawRate,
                yaw_acceleration = m_yawAcceleration,
                pittingThisLap = PittingThisLap,
                accelerator = Braking ? 0f : 1f,
                brake = Braking ? 1f : 0f,
                tyres = CurrentTyres,
                drivingStyle = DrivingStyle,
                raceRank = RaceRank,
                trackDistance = TrackDistance,
            };
        }

        #endregion

        public override string ToString()
        {
            return string.Format("Car {0} ({1} driver {2})", CarIndex, Team, DriverIndex);
        }
    }
}
