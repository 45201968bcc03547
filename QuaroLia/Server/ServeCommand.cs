using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Zalnovia.Core.UDP;

namespace QuaroLia.Server
{
    /// <summary>
    /// The `serve` command: hosts one live ServerRace for two players on a UDP port, as a simulation
    /// host does, and reports the match to the web service at ServiceUrl.
    /// </summary>
    public class ServeCommand
    {
        /// <summary>
        /// The 8 ASCII characters every header carries; the clients must use the same.
        /// </summary>
        public const string k_serverId = "QUAROLIA";

        /// <summary>
        /// The one boost each player owns; the web service's store sells this boost id.
        /// </summary>
        public const string k_boostGuid = "5c0ffee0-b005-4000-8000-000000000001";

        private const int k_aiTeams = 3;

        public int Port = 7777;
        public string Track = "Oval Park";
        public string ServiceUrl = "http://127.0.0.1:8080";
        public string Token = "dev-token";
        public string[] Names = { "Player 0", "Player 1" };
        public string[] Secrets = { "3c1e2a4b-5d6f-4a7b-8c9d-0e1f2a3b4c50", "3c1e2a4b-5d6f-4a7b-8c9d-0e1f2a3b4c51" };
        /// <summary>
        /// Each player's car: "min" or "max" (CarStats.MinLoadout or MaxLoadout).
        /// </summary>
        public string[] Cars = { "max", "min" };
        /// <summary>
        /// Joined to the data's relative paths, so it ends with a separator.
        /// </summary>
        public string JsonFolder = Directory.GetCurrentDirectory() + "/../JSON/";

        private RaceMode m_mode = RaceMode.None;

        public ServerRace Race { get; private set; }
        public UDPConnectionManager Connection { get; private set; }

        /// <summary>
        /// The boosts handed to the race, per player; purchases add to their Owned counts.
        /// </summary>
        public BoostRaceData[][] Boosts { get; private set; }

        /// <summary>
        /// Reads "--option value" pairs (the arguments after "serve"); null on an unknown option.
        /// </summary>
        public static ServeCommand Parse(string[] args)
        {
            var command = new ServeCommand();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--port": command.Port = int.Parse(value); break;
                    case "--track": command.Track = value; break;
                    case "--service": command.ServiceUrl = value; break;
                    case "--token": command.Token = value; break;
                    case "--name0": command.Names[0] = value; break;
                    case "--name1": command.Names[1] = value; break;
                    case "--secret0": command.Secrets[0] = value; break;
                    case "--secret1": command.Secrets[1] = value; break;
                    case "--car0": command.Cars[0] = value; break;
                    case "--car1": command.Cars[1] = value; break;
                    default: return null;
                }
            }
            return args.Length % 2 == 0 ? command : null;
        }

        /// <summary>
        /// Builds the live race from the options, binds the UDP port and starts the match.
        /// </summary>
        public void Start()
        {
            DataService.JSONFolder = JsonFolder;
            ServerRESTClient.Url = ServiceUrl;
            SessionInfo.serverId = k_serverId.ToCharArray();

            Boosts = new[] { ownedBoost(), ownedBoost() };
            F1ServerRaceInitializationObject init = LocalMatch.CreateInit(Track, k_aiTeams);
            init.LiveMatch = true;
            init.players = Cars.Select(car => car == "min" ? CarStats.MinLoadout() : CarStats.MaxLoadout()).ToArray();
            init.boosts = Boosts;
            init.secrets = Secrets;
            init.PlayerMatchmakingData = Names.Select(name => new PlayerMatchmakingData(name, 0, 0, default)).ToArray();

            Race = new ServerRace(init);
            Race.SetId(0);
            Race.ServiceToken = Token;
            Race.Init();
            Connection = new UDPConnectionManager();
            Connection.Init(Port, ProtocolIds.F1);
            Connection.RegisterInstance(Race);
            Race.Start();
        }

        private static BoostRaceData[] ownedBoost()
        {
            return new[] { new BoostRaceData { Guid = k_boostGuid, Owned = 1 } };
        }

        /// <summary>
        /// One tick: receive, update the race, send. Prints a mode change; false once Stopping.
        /// </summary>
        public bool Step()
        {
            Connection.Receive();
            Race.UpdateTick();
            Connection.Send();
            if (Race.Mode != m_mode)
            {
                m_mode = Race.Mode;
                Console.WriteLine("Mode: " + m_mode);
            }
            return Race.GetState() != SimulationInstanceState.Stopping;
        }

        /// <summary>
        /// The `serve` command: prints the settings, plays the match in real time, prints the result.
        /// </summary>
        public static int Run(string[] args)
        {
            ServeCommand command = Parse(args);
            if (command == null)
            {
                Console.WriteLine("Usage: QuaroLiaServer serve [--port n] [--track name] [--service url] [--token t] [--name0/--name1 name] [--secret0/--secret1 secret] [--car0/--car1 min|max]");
                return 1;
            }

            command.Start();
            ServerRace race = command.Race;
            Console.WriteLine("Serving on 127.0.0.1:{0}, server id {1}, instance {2}, track {3}", command.Connection.Port, k_serverId, race.GetId(), command.Track);
            Console.WriteLine("Web service {0}, token {1}", command.ServiceUrl, command.Token);
            for (int i = 0; i < 2; i++)
                Console.WriteLine("Player {0}: {1}, secret {2}, car {3}", i, race.PlayerNames[i], command.Secrets[i], command.Cars[i]);

            // Ticks keep to the race's cadence: each sleeps until its slot's end.
            var watch = Stopwatch.StartNew();
            long next = 0;
            while (command.Step())
            {
                next += race.GetUpdateFrequencyInMilliseconds();
                long wait = next - watch.ElapsedMilliseconds;
                if (wait > 0)
                    Thread.Sleep((int)wait);
            }
            command.Connection.Stop();

            for (int i = 0; i < 2; i++)
                Console.WriteLine("Player {0} ({1}): score {2}", i, race.PlayerNames[i], race.Cars.GetTeam(i).Score);
            int winner = race.GetWinningTeam();
            Console.WriteLine(winner < 0 ? "Winner: none (draw)" : "Winner: player " + winner + " (" + race.PlayerNames[winner] + ")");
            return 0;
        }
    }
}
