/*
 * Ranks the server's cars and derives gap times from track distance. UpdateRaceRank orders
 * finished cars first, then by distance, and then repairs at most one duplicated rank per call.
 * MarkGapTimes stores race times at 5-unit checkpoints, which UpdateGapTimes reads to set each
 * car's time behind the newest checkpoint.
 */
using Newtonsoft.Json;
using UnityEngineNetStandard;
using System.Linq;
using System.Collections.Generic;

namespace QuaroLia
{
    public class ServerCarManager : CarManager<ServerCar>
    {
        public ServerCarManager()
        {
        }

        /// <summary>
        /// Gives two cars rank 1 and marks both finished, so the ranking loop keeps both ranks and
        /// the duplicate is left for the repair pass.
        /// </summary>
        public void ForceRaceRankIssue()
        {
            GetCar(0, 0).RaceRank = 1;
            GetCar(0, 0).FinishedRace = true;
            GetCar(0, 1).RaceRank = 1;
            GetCar(0, 1).FinishedRace = true;
        }

        public void UpdateRaceRank()
        {
            // Cars that have finished the race don't change their race rank
            int rankCounter = 0;
            // Finished cars still advance the counter, so unfinished cars rank after them.
            foreach (var car in m_cars.OrderByDescending(c => c.FinishedRace).ThenByDescending(c => c.TrackDistance))
            {
                // The safety car gets rank 0 and does not advance the counter, so the competing
                // cars are ranked from 1.
                if (car.IsSafetyCar)
                {
                    car.RaceRank = 0;
                    continue;
                }
                rankCounter++;
                if (car.FinishedRace) continue;
                car.RaceRank = rankCounter;
            }

            // Fix somehow existing invalid race rank
            int rankToFix = 0;
            ServerCar carToFix = null;

            // Find untaken race rank, up to the number of competing cars
            for(int i=0;i<=m_cars.Count(c => !c.IsSafetyCar);i++)
            {
                int numAssigned = m_cars.Count(c => c.RaceRank == i);
                if (numAssigned == 0)
                {
                    rankToFix = i;
                }
                else if (numAssigned > 1)
                {
                    carToFix = m_cars.Where(c => c.RaceRank == i).OrderByDescending(c => c.TrackDistance).First();
                }
            }
            if (carToFix != null && rankToFix > 0)
            {
                HDebug.Log(string.Format("Fixing race rank {0} to {1}", carToFix, rankToFix));
                carToFix.RaceRank = rankToFix;
            }
        }

        /// <summary>
        /// Grows by at most one entry per MarkGapTimes call, when some car is past the checkpoint
        /// matching the current count.
        /// </summary>
        List<float> gapTimes = new List<float>();

        public void MarkGapTimes(float raceTime)
        {
            float distanceCheckpoints = 5f;

            int gapTimesCount = gapTimes.Count;
            foreach (var car in m_cars)
            {
                int carDistanceCheckpoint = HMathf.FloorToInt(car.TrackDistance / distanceCheckpoints);
                if(carDistanceCheckpoint > gapTimesCount)
                {
                    gapTimes.Add(raceTime);
                    break;
                }
            }
        }

        public void UpdateGapTimes()
        {
            float distanceCheckpoints = 5f;

            int gapTimesCount = gapTimes.Count;
            foreach (var car in m_cars)
            {
                int carDistanceCheckpoint = HMathf.FloorToInt(car.TrackDistance / distanceCheckpoints);
                // With times [2, 4, 6, 8] and a car at distance 12, checkpoint 2 reads 4, so the
                // gap is 8 - 4 = 4. Cars before the first checkpoint or at the newest get 0.
                if (carDistanceCheckpoint < gapTimesCount && carDistanceCheckpoint > 0)
                {
                    // Index c holds the time the leader reached checkpoint c + 1.
                    float storedTime = gapTimes[carDistanceCheckpoint - 1];
                    float latestTime = gapTimes[gapTimes.Count - 1];
                    car.GapTime = latestTime - storedTime;
                }
                else
                {
                    car.GapTime = 0f;
                }
            }
        }
    }
}
