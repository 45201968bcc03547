/*
 * Runs an offline qualifying session between a minimum-loadout team and a maximum-loadout team to
 * measure lap times per tyre. The constructor builds a ServerRace with countdowns cleared and
 * seeds the race's static random generator. It then swaps the race's networking for a
 * ClientToLocalServerNetworking loopback with two DummyClients. Run forces track wetness and
 * temperature on every tick until all cars have qualified, and GetAverageTimes reads the recorded
 * times afterwards. ExportQualifyingTimes repeats this for every track data file under cold, hot
 * and wet conditions and writes a CSV file.
 */
using Zalnovia.Core.UDP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace QuaroLia
{
    public class QualifyingStatsRunner
    {
        /// <summary>
        /// These fields are static, so each new runner replaces the networking and clients of the
        /// previous one. ExportQualifyingTimes creates runners one after another.
        /// </summary>
        private static ClientToLocalServerNetworking m_networking;
        private static DummyClient[] clients = new DummyClient[2];
        /// <summary>
        /// Team 0 is the MinLoadout car and team 1 the MaxLoadout car, matching their order in the
        /// players array.
        /// </summary>
        private const int worstTeamIndex = 0;
        private const int bestTeamIndex = 1;

        public float TrackWetness = 0f;
        public int Temperature = 20;

        private ServerRace m_race;

        public QualifyingStatsRunner(string trackName, int numLaps)
        {
            ServerTrackData trackData = DataService.GetTrackData(trackName);
            TrackLayout trackLayout = DataService.GetTrackLayoutByGUID(trackData.trackGuid);
            GameRules gameRules = DataService.GetRules();
            // The outer array has zero entries, so no boost data is supplied.
            BoostRaceData[][] boostData = new BoostRaceData[0][];

            CarLiveryData[] liveries = { default, default };
            CarStats[] cars = { CarStats.MinLoadout(), CarStats.MaxLoadout() };

            // No countdown or anything
            gameRules.QualificationEndCountdown = 0;
            gameRules.QualifyingTimeWarp = 1;
            gameRules.RaceStartCountdown = 0;
            gameRules.ConsistencyEffectsLapTimes = false;

            gameRules.QualifyingLapsSoft = numLaps;
            gameRules.QualifyingLapsHard = numLaps;
            gameRules.QualifyingLapsWet = numLaps;

            // With only two entries in cars, the Skip(2)/Take expression yields an empty array, so
            // no AI teams are passed.
            F1ServerRaceInitializationObject init = new F1ServerRaceInitializationObject
            {
                LiveMatch = false,
                Series = 0,
                layout = trackLayout,
                weather = trackData.weather,
                gameRules = gameRules,
                TrackData = trackData,
                players = new CarStats[] { cars[0], cars[1] },
                // Pass other teams in as AIs to create the same setup as the normal qualifying
                botRivals = null,
                aiTeams = cars.Skip(2).Take(cars.Length - 2).ToArray(),
                boosts = boostData,
                liveries = liveries,
                secrets = new string[2]
            };

            m_race = new ServerRace(init);
            // Set after the constructor but before Init, with a fixed seed of 123, so each runner
            // starts from the same random sequence.
            ServerRace.Rnd = new Random(123);
            m_race.Init();

            m_networking = new ClientToLocalServerNetworking(m_race);
            // Replaced after Init. The loopback's server receiver is this same race.
            m_race.ReplaceNetworking(m_networking);

            for (ushort i = 0; i < 2; ++i)
            {
                // The loop counter becomes each client's PlayerTeamIndex, which is what
                // SendMessageToClient matches against.
                clients[i] = new DummyClient(i);
                m_networking.AddClient(clients[i]);
            }

            m_race.OnQualifyingFinished += logQualifyingFinished;
        }

        public void Run()
        {
            m_race.ChangeMode(RaceMode.Qualifying);
            // Keep calling update until all cars have qualified
            while (!m_race.haveAllCarsQualified())
            {
                // Set again before each updateWeather call, so every update starts from the forced
                // wetness and a temperature pinned by equal minimum and maximum.
                m_race.Weather.m_trackWetness = TrackWetness;
                m_race.Weather.MinTemperature = Temperature;
                m_race.Weather.MaxTemperature = Temperature;
                m_race.updateWeather(0);
                // Passes ServerRace.k_tickRate as the delta time on every pass with no real-time
                // wait, so the session runs as fast as the loop can go.
                RunQualifying(ServerRace.k_tickRate);
            }


            m_race.Stop();
            // Spins on this thread until the race leaves the Stopping state.
            while (m_race.GetState() == SimulationInstanceState.Stopping) { }
        }

        private void logQualifyingFinished()
        {
            HDebug.Log("######## Qualifying finished ########");
        }

        public float[] GetAverageTimes()
        {
            float wSoftTime = getAvgTime(ETyreType.Soft, worstTeamIndex);
            float bSoftTime = getAvgTime(ETyreType.Soft, bestTeamIndex);
            float wHardTime = getAvgTime(ETyreType.Hard, worstTeamIndex);
            float bHardTime = getAvgTime(ETyreType.Hard, bestTeamIndex);
            float wWetTime = getAvgTime(ETyreType.Wet, worstTeamIndex);
            float bWetTime = getAvgTime(ETyreType.Wet, bestTeamIndex);

            HDebug.LogFormat("Soft tyre best: {0} worst: {1}", bSoftTime, wSoftTime);
            HDebug.LogFormat("Hard tyre best: {0} worst: {1}", bHardTime, wHardTime);
            HDebug.LogFormat("Wet tyre best: {0} worst: {1}", bWetTime, wWetTime);

            // The order is best then worst for soft, hard and wet. ExportQualifyingTimes pairs
            // indices by i / 2 on this layout.
            return new float[] { bSoftTime, wSoftTime, bHardTime, wHardTime, bWetTime, wWetTime };
        }

        private float getAvgTime(ETyreType type, int teamIndex)
        {
            ServerCar car1 = m_race.Cars.GetCar(teamIndex, 0);
            ServerCar car2 = m_race.Cars.GetCar(teamIndex, 1);

            // Each car's times are averaged first, then the two means. Car 0 with 80 and 82 (mean
            // 81) and car 1 with 84 give (81 + 84) / 2 = 82.5, not the pooled 82. Each car needs
            // at least one time on this tyre, because Average throws on an empty sequence.
            float avgTime = car1.GetQualifyingTimes(type).Average();
            avgTime += car2.GetQualifyingTimes(type).Average();

            avgTime /= 2;

            return avgTime;
        }

        /// <summary>
        /// Copy of ServerRace::QualifyingUpdate
        /// </summary>
        /// <param name="deltaTime">Delta time.</param>
        public void RunQualifying(float deltaTime)
        {
            // Rounds a non-negative time scale to the nearest whole number of sub-steps, so 3.4
            // gives 3 and 2.6 also gives 3.
            int numIterations = (int)(m_race.QualifyingTimeScale + 0.5f);
            float singleDeltaTime = deltaTime * m_race.QualifyingTimeScale;
            if (numIterations > 1)
            {
                // The scaled delta is split evenly. A deltaTime of 0.05 at scale 3.4 gives 0.17 in
                // total and about 0.0567 per sub-step.
                singleDeltaTime /= numIterations;
            }
            else
            {
                // A scale below 0.5 rounds to 0 sub-steps. Forcing 1 still runs one step of
                // deltaTime times the scale.
                numIterations = 1;
            }

            for (int i = numIterations - 1; i >= 0; --i)
            {
                // Elapsed real time advances by the scaled step divided back by RaceTimeScale.
                // Within each sub-step, the fixed update runs before the regular update.
                m_race.m_elapsedRealTime += singleDeltaTime / m_race.RaceTimeScale;

                m_race.m_matchRunner.Simulator.QualifyingFixedUpdate(singleDeltaTime);

                m_race.m_matchRunner.Simulator.QualifyingUpdate(singleDeltaTime);
            }

            // The rank timer counts down unscaled deltaTime, independent of the sub-steps above.
            m_race.NextUpdateRank -= deltaTime;
            if (m_race.NextUpdateRank > 0)
            {
                return;
            }

            // Adding 0.2 instead of resetting keeps any overshoot, so ranks refresh on average
            // every 0.2 of delta time.
            m_race.NextUpdateRank += 0.2f;

            m_race.Cars.UpdateQualifyRanks();
        }

        /// <summary>
        /// A one-off function to batch run the qualifying times for all track combinations
        /// </summary>
        public static void ExportQualifyingTimes()
        {
            // Paths are relative to the working directory, so the export must start from a folder
            // whose parent holds the JSON folder.
            DataService.JSONFolder = Directory.GetCurrentDirectory() + "/../JSON/";
            GameRules gameRules = DataService.GetRules();
            string trackDataFolder = DataService.JSONFolder + nameof(ServerTrackData);
            string[] trackDataFiles = Directory.GetFiles(trackDataFolder, "*.json");

            // The header has eleven columns: the track name, six cold times, one hot ratio and
            // three wet ratios, matching what each loop pass appends.
            string csv = "TrackName,BestSoftTime,WorstSoftTime,BestHardTime,WorstHardTime,BestWetTime,WorstWetTime,HotLapMultiplier,WetOnSoft,WetOnHard,WetOnWet";

            // Store some summary averages of the differences
            List<float> avgHotLapMults = new List<float>();
            List<float> avgRainLapsMultOnSoft = new List<float>();
            List<float> avgRainLapsMultOnHard = new List<float>();
            List<float> avgRainLapsMultOnWet = new List<float>();

            foreach (string file in trackDataFiles)
            {
                // Each file name, minus its extension, is used as the track name for the new
                // runners.
                string fileName = Path.GetFileNameWithoutExtension(file);
                // Each of the three runners per track builds a fresh race; they share only the
                // static networking fields, which each new runner overwrites.
                QualifyingStatsRunner runner = new QualifyingStatsRunner(fileName, 3);
                // First get the cold lap timing, use default 3 laps for all of the single-compound times
                runner.Temperature = (int)gameRules.ColdTyreTemperature;
                runner.TrackWetness = 0f;
                runner.Run();
                float[] coldTimes = runner.GetAverageTimes();
                csv += Environment.NewLine;
                csv += fileName + ",";
                csv += coldTimes[0] + ",";
                csv += coldTimes[1] + ",";
                csv += coldTimes[2] + ",";
                csv += coldTimes[3] + ",";
                csv += coldTimes[4] + ",";
                csv += coldTimes[5] + ",";

                // Now do another set in hot temperature
                QualifyingStatsRunner hotRunner = new QualifyingStatsRunner(fileName, 3);
                hotRunner.Temperature = (int)gameRules.HotTyreTemperature;
                hotRunner.TrackWetness = 0f;
                hotRunner.Run();
                float[] hotTimes = hotRunner.GetAverageTimes();
                List<float> hotLapMultiples = new List<float>();
                // Takes the hot/cold ratio for each entry, then one average across all six. A
                // result of 1.02 means hot laps took 2% longer.
                for (int i = 0; i < coldTimes.Length; ++i)
                {
                    hotLapMultiples.Add(hotTimes[i] / coldTimes[i]);
                }
                avgHotLapMults.Add(hotLapMultiples.Average());
                csv += hotLapMultiples.Average() + ",";

                // Now for wet laps
                QualifyingStatsRunner wetRunner = new QualifyingStatsRunner(fileName, 3);
                wetRunner.Temperature = (int)gameRules.ColdTyreTemperature;
                wetRunner.TrackWetness = 1f;
                wetRunner.Run();
                float[] wetTimes = wetRunner.GetAverageTimes();
                List<float> wetOnSoft = new List<float>();
                List<float> wetOnHard = new List<float>();
                List<float> wetOnWet = new List<float>();
                // For example, a wet soft time of 84 against a cold 80 adds 1.05 to the soft list.
                for (int i = 0; i < coldTimes.Length; ++i)
                {
                    // times come in best/worst pairs per tyre: soft, hard, wet
                    switch (i / 2)
                    {
                        case 0:
                            wetOnSoft.Add(wetTimes[i] / coldTimes[i]);
                            break;
                        case 1:
                            wetOnHard.Add(wetTimes[i] / coldTimes[i]);
                            break;
                        case 2:
                            wetOnWet.Add(wetTimes[i] / coldTimes[i]);
                            break;
                        default:
                            break;
                    }
                }
                avgRainLapsMultOnSoft.Add(wetOnSoft.Average());
                avgRainLapsMultOnHard.Add(wetOnHard.Average());
                avgRainLapsMultOnWet.Add(wetOnWet.Average());
                csv += wetOnSoft.Average() + ",";
                csv += wetOnHard.Average() + ",";
                csv += wetOnWet.Average();

                Console.WriteLine(fileName + " done");
            }

            // Averages the per-track values, which needs at least one track file because Average
            // throws on an empty list. A multiplier of 1.02 prints as 102.00.
            HDebug.LogFormat("On average, high temperature laps took {0}% as long ", (avgHotLapMults.Average() * 100).ToString("F"));
            HDebug.LogFormat("On average, rainy laps took {0}% as long on soft tyres", (avgRainLapsMultOnSoft.Average() * 100).ToString("F"));
            HDebug.LogFormat("On average, rainy laps took {0}% as long on hard tyres", (avgRainLapsMultOnHard.Average() * 100).ToString("F"));
            HDebug.LogFormat("On average, rainy laps took {0}% as long on wet tyres", (avgRainLapsMultOnWet.Average() * 100).ToString("F"));
            // Written once, after all tracks, into the working directory, replacing any existing
            // file.
            File.WriteAllText("qualifyingLapTimes.csv", csv);
        }
    }
}
