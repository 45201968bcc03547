/*
 * Steps a ServerRace's cars. FixedUpdate runs physics and collisions for every car, and RaceUpdate
 * does per-car race bookkeeping. The qualifying pair of methods advance just one car:
 * QualifyingUpdate stores that car's index, and QualifyingFixedUpdate then reads it.
 */
using UnityEngineNetStandard;

namespace QuaroLia
{
    public class RaceSimulator
    {
        private ServerRace m_serverRace;
        private int m_currentQualifyingCar;

        public RaceSimulator( ServerRace race )
        {
            m_serverRace = race;
        }

        public void FixedUpdate( float dt )
        {
            for ( int jj = 0; jj < m_serverRace.Cars.NumCars; ++jj )
            {
                ServerCar car = m_serverRace.Cars.GetCar(jj);
                if ( car == null )
                    continue;
                car.UpdateTrackRemoval(dt);
                car.UpdatePhysicsA(dt);
                // Safety cars skip track collision but still collide with other cars.
                if (!car.IsSafetyCar)
                {
                    car.CollideWithTrack();
                }
                int next = jj + 1;
                // Shifting by jj+1 leaves only higher-index cars, so each pair is handled once,
                // from its lower index.
                uint nextMask = car.GetOverlapCars() >> next;
                // The loop visits every car from next up to the highest set bit, whether its own
                // bit is set or not; e.g. jj=1 with mask 0b10100 shifts to 0b101 and visits cars
                // 2, 3 and 4.
                while (nextMask != 0)
                {
                    // Check overlap mask to avoid doing any real checks
                    ServerCar otherCar = m_serverRace.Cars.GetCar(next);
                    car.CollideWithCar(otherCar);
                    nextMask >>= 1;
                    ++next;
                }

                car.UpdatePhysicsB(dt);
            }
        }

        public void RaceUpdate( float dt )
        {
            // Mark all the track spans for all the cars
            m_serverRace.TrackLayout.UpdateTouchedSpans(m_serverRace.Cars);

            foreach( var car in m_serverRace.Cars )
            {
                car.RaceUpdate(dt);
                car.UpdateWheels(dt);
            }

            m_serverRace.Cars.MarkGapTimes(m_serverRace.m_elapsedRealTime);

            // Update safety car spawning/despawning
            m_serverRace.UpdateSafetyCarStatus();
        }

        public void QualifyingUpdate(float deltaTime)
        {
            foreach (var car in m_serverRace.Cars)
            {
                // Only the first qualifying car in enumeration order is updated; the return ends
                // the loop.
                if (!car.IsQualifying)
                    continue;
                m_currentQualifyingCar = car.CarIndex;
                car.RaceUpdate(deltaTime);
                car.SetQualifyingWetness(m_serverRace.Weather.Wetness);
                return;
            }
        }

        public void QualifyingFixedUpdate(float dt)
        {
            // Until QualifyingUpdate has found a car, the index is still 0.
            var car = m_serverRace.Cars.GetCar( m_currentQualifyingCar );
            
            car.UpdateTrackRemoval(dt);
            car.UpdatePhysicsA(dt);
            // Dont do any collisions - no one else is on track!
            car.UpdatePhysicsB(dt);
            return;
        }
    }
}
