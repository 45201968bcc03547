// Stand-in for the game client, which is not rebuilt here: joins a `serve` match over UDP as one
// player with the project's own messages, SessionInfo and session handler, answers as the game
// would, and prints each message it receives until RaceFinished.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using QuaroLia.Messages;
using Zalnovia.Core.UDP;

namespace QuaroLia.Stubs
{
    /// <summary>
    /// One player's session, registered with a UDPConnectionManager as its only instance's session;
    /// UpdateTick answers what arrived.
    /// </summary>
    public class GameClient : ISimulationInstance
    {
        /// <summary>
        /// Must equal the server id `serve` uses.
        /// </summary>
        public const string k_serverId = "QUAROLIA";

        private readonly ServerSessionMessageHandler m_session;
        private bool m_readiedUp;

        public GameClient(ushort playerId, string secret, byte instanceId, IPEndPoint server)
        {
            var info = new SessionInfo(ProtocolIds.F1, 2, instanceId, playerId);
            info.SetSecret(secret);
            info.remoteAddress = server;
            m_session = new ServerSessionMessageHandler(info, new F1UDPMessageFactory());
            // The level is loaded at once; this first message also tells the server our address.
            m_session.QueueSendMessage(new QualifyingPlayerLoaded());
        }

        public ServerSessionMessageHandler Session => m_session;

        /// <summary>
        /// Everything handled, oldest first, up to and including RaceFinished.
        /// </summary>
        public List<UDPMessageBase> Received { get; } = new List<UDPMessageBase>();

        public bool Finished { get; private set; }

        public string ServiceToken { get; set; }

        /// <summary>
        /// Answers one message as the game would; after RaceFinished nothing more is handled.
        /// </summary>
        public void Handle(UDPMessageBase message)
        {
            if (Finished)
                return;
            Received.Add(message);
            var type = (F1MessageTypes)message.GetMessagePayloadType();
            ushort playerId = m_session.GetSessionInfo().playerId;
            Console.WriteLine("[player {0}] received {1}", playerId, type);
            switch (message)
            {
                case QualifyingResults _:
                    m_session.QueueSendMessage(new QualifyingPlayerFinishedAnim());
                    break;
                case QualifyingFinishCountdown _:
                    if (!m_readiedUp)
                    {
                        m_readiedUp = true;
                        m_session.QueueSendMessage(new QualifyingPlayerReadyUp(true));
                    }
                    break;
                case RaceStarted _:
                    m_session.QueueSendMessage(new SetDrivingStyle(0, EDrivingStyle.Attack));
                    break;
                case RaceFinished finished:
                    Console.WriteLine("[player {0}] RaceFinished, winner {1}", playerId, finished.Winner);
                    Finished = true;
                    break;
            }
        }

        public void UpdateTick()
        {
            foreach (UDPMessageBase message in m_session.GetReceivedMessages())
                Handle(message);
        }

        public IList<ISessionMessageHandler> GetSessions() => new ISessionMessageHandler[] { m_session };

        public SimulationInstanceState GetState() => Finished ? SimulationInstanceState.Stopping : SimulationInstanceState.Running;

        public int GetUpdateFrequencyInMilliseconds() => 33;

        public void Init() { }

        public void Start() { }

        public void Stop() { }

        public void Abort() { }

        public void SetId(byte id) { }

        public byte GetId() => m_session.GetSessionInfo().sessionID;

        /// <summary>
        /// Arguments: playerId secret serverPort [host (127.0.0.1)] [instanceId (0)].
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: GameClient <playerId> <secret> <serverPort> [host] [instanceId]");
                return 1;
            }
            SessionInfo.serverId = k_serverId.ToCharArray();
            var host = IPAddress.Parse(args.Length > 3 ? args[3] : "127.0.0.1");
            byte instanceId = args.Length > 4 ? byte.Parse(args[4]) : (byte)0;
            var client = new GameClient(ushort.Parse(args[0]), args[1], instanceId, new IPEndPoint(host, int.Parse(args[2])));

            var connection = new UDPConnectionManager(IPAddress.IsLoopback(host) ? IPAddress.Loopback : IPAddress.Any);
            connection.Init(0, ProtocolIds.F1);
            connection.RegisterInstance(client);
            while (!client.Finished)
            {
                connection.Receive();
                client.UpdateTick();
                connection.Send();
                Thread.Sleep(client.GetUpdateFrequencyInMilliseconds());
            }
            connection.Stop();
            return 0;
        }
    }
}
