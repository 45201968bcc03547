/*
 * Plays a complete non-live match in one process and prints how it went. CreateInit builds the
 * race setup from DataService track data, and CreateRace wraps that setup in an initialised
 * ServerRace. Run points DataService at the JSON folder before building the race, because
 * CreateInit reads through DataService. It then swaps the race's networking for a local link and
 * attaches two DummyClient players. It ticks the race until the instance reaches Stopping, sending
 * on the players' behalf the messages a game client would send. At the end it prints the
 * qualifying order, the race order, each car's lap times and the winner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaroLia.Messages;
using Zalnovia.Core.UDP;

namespace QuaroLia.Server
{
    /// <summary>
    /// The local match simulator: a whole non-live match in one process, with two DummyClient
    /// players on a ClientToLocalServerNetworking link, answered here as the game client would.
    /// </summary>
    public static class LocalMatch
    {
        /// <summary>
        /// Track used by CreateRace and by the local run.
        /// </summary>
        public const string k_trackName = "Oval Park";
        private const int k_aiTeams = 3;

        /// <summary>
        /// A non-live race set up on a track for a weak and a strong player, plus AI teams.
        /// </summary>
        public static F1ServerRaceInitializationObject CreateInit(string trackName, int aiTeams)
        {
            // The track data supplies the layout, looked up by its trackGuid, and the weather
            // below.
            ServerTrackData trackData = DataService.GetTrackData(trackName);
            // Player 0 gets the minimum loadout and player 1 the maximum, so boosts, liveries and
            // secrets are each sized for two players; each AI team also gets the minimum loadout.
            return new F1ServerRaceInitializationObject
            {
                LiveMatch = false,
                layout = DataService.GetTrackLayoutByGUID(trackData.trackGuid),
                weather = trackData.weather,
                gameRules = DataService.GetRules(),
                TrackData = trackData,
                players = new[] { CarStats.MinLoadout(), CarStats.MaxLoadout() },
                aiTeams = Enumerable.Range(0, aiTeams).Select(i => CarStats.MinLoadout()).ToArray(),
                boosts = new[] { new BoostRaceData[0], new BoostRaceData[0] },
                liveries = new CarLiveryData[2],
                secrets = new string[2],
            };
        }

        /// <summary>
        /// The race CreateInit sets up on the shipped track, initialised.
        /// </summary>
        public static ServerRace CreateRace(int aiTeams)
        {
            var race = new ServerRace(CreateInit(k_trackName, aiTeams));
            race.Init();
            return race;
        }

        public static int Run()
        {
            // Set before CreateRace, since CreateInit reads its data through DataService; the
            // trailing separator matters because relative paths are joined onto it.
            DataService.JSONFolder = Directory.GetCurrentDirectory() + "/../JSON/";
            // The simulation's own log is long; the result is printed here instead.
            UnityEngine.Debug.Output = TextWriter.Null;

            ServerRace race = CreateRace(k_aiTeams);
            var networking = new ClientToLocalServerNetworking(race);
            // The local link replaces the race's own networking before any client is added, so
            // every message travels in-process.
            race.ReplaceNetworking(networking);
            var clients = new DummyClient[2];
            // The loop index is each DummyClient's player id, 0 and 1.
            for (ushort i = 0; i < clients.Length; i++)
            {
                clients[i] = new DummyClient(i);
                clients[i].SetNetworkingClient(networking);
                networking.AddClient(clients[i]);
            }

            var lapTimes = new Dictionary<int, List<float>>();
            // A car's list is created on its first finished lap, so a car with no laps has no
            // entry and printResult shows it with an empty lap list.
            race.OnCarHasFinishedLap += lap =>
            {
                if (!lapTimes.ContainsKey(lap.m_carIndex))
                    lapTimes[lap.m_carIndex] = new List<float>();
                lapTimes[lap.m_carIndex].Add(lap.LapTime);
            };

            race.Start();
            // Each player reports loaded only after Start.
            foreach (var client in clients)
                client.SendNetworkMessage(new QualifyingPlayerLoaded());

            RaceMode mode = RaceMode.None;
            bool sentRaceCommands = false;
            // Ticks run back to back with no sleep, so the match plays as fast as the CPU allows.
            while (race.GetState() != SimulationInstanceState.Stopping)
            {
                race.UpdateTick();
                // The mode is printed only when it changes, and the qualifying table is printed
                // once, on entering QualifyingEndCountdown.
                if (race.Mode != mode)
                {
                    mode = race.Mode;
                    Console.WriteLine("Mode: " + mode);
                    if (mode == RaceMode.QualifyingEndCountdown)
                        printQualifying(race);
                }

                foreach (var client in clients)
                {
                    // Set when the qualifying results arrive: the player has watched them.
                    if (client.NeedsToSendLapWatchedMessage)
                    {
                        // The flag is cleared first, so each raised flag sends one
                        // QualifyingPlayerFinishedAnim.
                        client.NeedsToSendLapWatchedMessage = false;
                        client.SendNetworkMessage(new QualifyingPlayerFinishedAnim());
                    }
                }

                // These commands go out once, on the first tick seen in Race mode: player 0 asks
                // for the attack driving style and player 1 asks to pit for hard tyres.
                if (mode == RaceMode.Race && !sentRaceCommands)
                {
                    sentRaceCommands = true;
                    clients[0].SendNetworkMessage(new SetDrivingStyle(0, EDrivingStyle.Attack));
                    clients[1].SendNetworkMessage(new SetPitState(1, ETyreType.Hard));
                }
            }

            printResult(race, lapTimes);
            return 0;
        }

        private static void printQualifying(ServerRace race)
        {
            Console.WriteLine("Qualifying:");
            // The safety car is left out, and cars are listed by qualifying rank.
            foreach (var car in race.Cars.Where(c => !c.IsSafetyCar).OrderBy(c => c.QualifyingRank))
                Console.WriteLine("  {0,2}. {1,-28} {2,8:F3}s", car.QualifyingRank, describe(race, car), car.BestQualifyingLapTime);
        }

        private static void printResult(ServerRace race, Dictionary<int, List<float>> lapTimes)
        {
            Console.WriteLine("Race:");
            foreach (var car in race.Cars.Where(c => !c.IsSafetyCar).OrderBy(c => c.RaceRank))
            {
                // A car with laps shows them space-separated to three decimals, e.g. "61.250
                // 60.875".
                string laps = lapTimes.TryGetValue(car.CarIndex, out var times) ? string.Join(" ", times.Select(t => t.ToString("F3"))) : "";
                // Finished takes precedence over retired, and a car that is neither is shown as
                // running.
                string status = car.FinishedRace ? "finished" : (car.Retired ? "retired" : "running");
                Console.WriteLine("  {0,2}. {1,-28} {2,-8} score {3,2}  laps: {4}", car.RaceRank, describe(race, car), status, car.Score, laps);
            }
            // A negative team index is reported as a draw.
            int winner = race.GetWinningTeam();
            Console.WriteLine(winner < 0 ? "Winner: none (draw)" : "Winner: player " + winner + " (" + race.PlayerNames[winner] + ")");
        }

        private static string describe(ServerRace race, ServerCar car)
        {
            // Teams 0 and 1 are the players, shown by name; other teams show their Team value, and
            // the driver number is 1-based, e.g. DriverIndex 0 prints "driver 1".
            string team = car.TeamIndex < 2 ? race.PlayerNames[car.TeamIndex] : car.Team.ToString();
            return string.Format("{0} driver {1}", team, car.DriverIndex + 1);
        }
    }
}
