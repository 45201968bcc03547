using System;
using System.Collections.Generic;
using System.Linq;
using QuaroLia.Messages;
using Zalnovia.Core.UDP;
using UnityEngineNetStandard;

namespace QuaroLia
{
    public class ServerRace : IServerNetworkingReceiver, ISimulationInstance
    {
        #region Constants

        public const int k_maxLifespanSeconds       = 1200;
        public const int k_tickRateMs               = 33;
        public const float k_tickRate               = 0.033f;
        private const int k_driversPerTeam          = 2;

        #endregion
        
        #region Private (non readonly fields)       // -------------------------------------------------------------
        private ServerRESTClient    m_restClient;
        private byte                m_instanceId;
        private SimulationInstanceState m_instanceState;
        private List<SessionInfo.SessionConnectionState>    m_previousConnectionStates;     // previous connection state of the network clients
        private bool                m_reportedResults = false;
        private string[]            m_playerNames;
        private Int64[]             m_playerSocialIDs;
        int[]                       m_playerFlags;
        private RaceMode            m_raceMode = RaceMode.None;
        private float               m_nextUpdateRank;
        private INetworkingServer   m_networking;
        private BoostRaceData[][]   m_boosts;
        private string[]            m_playerConnectionSecrets;
        private bool                m_isRaceFinishing;
        private float               m_raceFinishingTimer;
        private ServerCar           m_safetyCar;
        private float               m_raceTimeScale;
        private float               m_qualifyingTimeScale;
        private Dictionary<string, int> m_purchaseBoostCounts = new Dictionary<string, int>();
        
        private int m_winningTeam = -1;
        private int[] m_forfeitedPlayers = new int[0];
        #endregion
        
        #region Private Readonly Fields

        private readonly CarLiveryData[]    m_liveries;
        private readonly TeamLoadoutData[]  m_playerLoadouts;
        private readonly CarStats[]         m_playerStats;
        private readonly CarStats[]         m_botRivalStats;
        private readonly CarStats[]         m_aiTeamStats;
        private readonly CarStats           m_safetyLoadout;
        private readonly int                m_series;

        #endregion
        
        #region Properties      // -----------------------------------------------------------------------------------
        
        public string ServiceToken { get; set; }

        /// <summary>
        /// The server's definition of the track.
        /// </summary>
        public TrackLayout TrackLayout { get; private set; }
        public ESafetyCarState SafetyCarState { get; private set; }

        public string TrackGuid => TrackData.trackGuid;

        /// <summary>
        /// Gets whether or not this is a live match for the webservice.To determine whether or not the sim should be
        /// an FTUE, check the IsFTUE property.
        /// </summary>
        public virtual bool LiveMatch { get; }
        public TeamLoadoutData[] PlayerLoadouts => m_playerLoadouts;
        public virtual bool IsFtue { get; }

        public int BrokenDownCarsOnTrack => Cars.Count(c => c.WaitingToBeRemoved);
        public int LapCount { get; set; }
        public bool IsSafetyCarActive { get; private set; }
        #endregion

        #region Constructor
        float m_raceEndMessageTimeout = 10f;
        public ServerRace(F1ServerRaceInitializationObject init)
        {
            // The seed comes from the current time, so each instance plays out differently. Rnd is
            // static, which means every instance in the process shares it and the last constructed
            // instance sets its seed.
            int seed = (int)System.DateTime.UtcNow.Ticks;
            Rnd = new System.Random(seed);

            LiveMatch = init.LiveMatch;
            TrackLayout = init.layout;
            if (TrackLayout != null)
            {
                TrackLayout.SetupSpans();
            }

            Weather = init.weather;
            m_safetyLoadout = CarStats.MaxLoadout();

            TrackData = init.TrackData;
            LapCount = init.TrackData.lapcount;
            Rules = init.gameRules;

            SafetyCarState = ESafetyCarState.NotInPlay;
            
            // Both names start as generated ones. A supplied non-empty name replaces the one at
            // its index.
            m_playerNames = new[] {UserData.FakeUserName(), UserData.FakeUserName()}; // if no name is passed in, one will be made up
            m_playerSocialIDs = new long[2];
            PlayerFlags = new int[2];
            m_playerLoadouts = new TeamLoadoutData[2];

            // player names are optional, if only one is given, the other is assigned randomly
            if (init.PlayerMatchmakingData != null)
            {
                // The player arrays hold two entries, so matchmaking data must list at most two
                // players, indexed by player id.
                for (int i = 0; i < init.PlayerMatchmakingData.Length; i++)
                {
                    var user = init.PlayerMatchmakingData[i];
                    if (!string.IsNullOrEmpty(user.Name))
                        m_playerNames[i] = user.Name;
                    m_playerSocialIDs[i] = user.SocialID;
                    m_playerFlags[i] = user.FlagCount;
                    m_playerLoadouts[i] = user.Loadout;
                }
            }
            
            m_playerStats = init.players;
            m_botRivalStats = init.botRivals;

            // Against a bot rival, the rival's flag count is generated from player 0's count.
            if (m_botRivalStats != null && m_botRivalStats.Length > 0)
                PlayerFlags[1] = UserData.FakeRivalFlags(PlayerFlags[0]);

            m_aiTeamStats = init.aiTeams;

            m_boosts = init.boosts;

            // create an empty livery array if none were provided
            m_liveries = init.liveries;
            if (m_liveries == null)
            {
                HDebug.Log("[WARN] No liveries provided, creating an empty array...");
                m_liveries = new CarLiveryData[2];
            }

            // The first index of m_boosts is the team, and a null entry inside a team's list is
            // allowed and logged. This loop runs before validateSetup, so init.boosts must be
            // non-null here.
            for (int teamIndex = 0; teamIndex < m_boosts.GetLength(0); teamIndex++)
            {
                HDebug.LogFormat("Player {0} boosts:", teamIndex);
                foreach (var boost in m_boosts[teamIndex])
                {
                    if (boost == null)
                    {
                        HDebug.Log("[Null]");
                        continue;
                    }
                    HDebug.LogFormat("[{0}x {1}]", boost.Owned, boost.Guid);
                }
            }

            for (int i = 0; i < m_liveries.Length; i++)
            {
                var livery = m_liveries[i];
                // Each livery entry is read by field, so a liveries array passed in must not
                // contain null entries.
                HDebug.LogFormat("Player {0} livery setup: [decals: {1}] [primary: {2}] [secondary: {3}] [tertiary: {4}]",
                                 i, livery.Livery, livery.ColourPrimary, livery.ColourSecondary, livery.ColourTertiary);
            }

            if (m_playerStats != null)
            {
                for (int i = 0; i < m_playerStats.Length; i++)
                {
                    LogCarStats("Player " + i, m_playerStats[i]);
                }
            }
            if (m_botRivalStats != null)
            {
                for (int i = 0; i < m_botRivalStats.Length; i++)
                {
                    LogCarStats("Rival " + i, m_botRivalStats[i]);
                }
            }

            m_playerConnectionSecrets = init.secrets;
            m_series = init.Series;

            AllowDebugCommands = init.AllowDebugCommands;

            HDebug.Log("Live match: " + LiveMatch);
            
            HDebug.LogFormat("Live match~ {0}", LiveMatch);

            CreatedAt = DateTime.Now;

            validateSetup();

            Cars = new ServerCarManager();

            m_raceTimeScale = Rules.TimeWarp;
            m_qualifyingTimeScale = Rules.QualifyingTimeWarp;

            // Connection states start as Connected for every player, which suppresses a spurious
            // connection message at the start.
            m_previousConnectionStates = new List<SessionInfo.SessionConnectionState>(m_playerStats.Length);
            for (int i = 0; i < m_playerStats.Length; i++)
            {
                m_previousConnectionStates.Add(SessionInfo.SessionConnectionState.Connected); // setting this to connected eliminates a spurious connection message at the start of the match.
            }

            m_matchRunner = new MatchRunner(this);
        }
        #endregion

        #region Public Fields
        
        /// <summary>
        /// The server's instance of the game rules.
        /// </summary>
        public readonly GameRules       Rules;
        
        /// <summary>
        /// The server's track data
        /// </summary>
        public readonly ServerTrackData TrackData;

        /// <summary>
        /// The server's weather object.
        /// </summary>
        public readonly Weather         Weather;
        
        /// <summary>
        /// A manager of the cars.
        /// </summary>
        public readonly ServerCarManager    Cars;

        /// <summary>
        /// Elapsed race time since the opening lights come out.
        /// </summary>
        public float    m_elapsedRealTime = 0f;

        public readonly bool AllowDebugCommands;

        public bool IsEasyRace; 
        
        public readonly DateTime CreatedAt;

        public bool m_sentQualifyingResults;

        public static System.Random Rnd;

        public readonly MatchRunner m_matchRunner;

        public float m_countdown;

        public int m_countdownInt;

        public int m_botReadyUpTime;

        #endregion
        
        #region Safety car

        /// <summary>
        /// Moves the safety car through its states depending on broken down cars and the race leader.
        /// </summary>
        public void UpdateSafetyCarStatus()
        {
            var safetyCar = Cars.GetSafetyCar();
            // Safety car states go in a cycle: NotInPlay, then WaitingInPit, then LeavingPit, then
            // Racing, and back to NotInPlay. It is triggered as soon as any broken-down car is
            // waiting to be removed.
            if (SafetyCarState == ESafetyCarState.NotInPlay && BrokenDownCarsOnTrack > 0)
            {
                SafetyCarState = ESafetyCarState.WaitingInPit;
            }
            else if (SafetyCarState == ESafetyCarState.WaitingInPit)
            {
                // leave the pit when the race leader is just short of the pit lane start
                var leader = Cars.GetCarAtRaceRank(1);
                int pitLaneStartSpan = TrackLayout.GetPitLaneStartSpan();
                float leaderDistance = TrackLayout.GetSpan(leader.NextSpan).Distance;
                float pitLaneStartDistance = TrackLayout.GetSpan(pitLaneStartSpan).Distance;
                // This is the distance along the track from the leader's next span to the pit lane
                // start. Example: a pit start at 500 with the leader's span at 485 gives 15, which
                // is within the 0 to 20 window, so the safety car leaves. At 470 it gives 30,
                // which is too far. Once the leader has passed the pit start the value is
                // negative, and the safety car waits for the next lap.
                float distanceToPitLane = pitLaneStartDistance - leaderDistance;
                if (distanceToPitLane <= 20f && distanceToPitLane >= 0f)
                {
                    SafetyCarState = ESafetyCarState.LeavingPit;
                }
            }
            else if (SafetyCarState == ESafetyCarState.LeavingPit)
            {
                if (!safetyCar.InPitLane)
                {
                    SafetyCarState = ESafetyCarState.Racing;
                }
            }
            else if (SafetyCarState == ESafetyCarState.Racing && safetyCar.InPitLane && safetyCar.TrackSpeed < 0.1f)
            {
                SafetyCarState = ESafetyCarState.NotInPlay;
            }

            // This is derived every call, so it always matches SafetyCarState after an update.
            IsSafetyCarActive = SafetyCarState != ESafetyCarState.NotInPlay;
        }

        #endregion

        #region Stats logging

        private void LogCarStats(string carName, CarStats carStats)
        {
            int carPowerLevel = carStats.GetCarPowerLevel();
            int driver1PowerLevel = carStats.GetDriver1PowerLevel();
            int driver2PowerLevel = carStats.GetDriver2PowerLevel();

            LogComponentStats(carName, "Brakes", carStats.m_brakes);
            LogComponentStats(carName, "Engine", carStats.m_engine);
            LogComponentStats(carName, "Gearbox", carStats.m_gearbox);
            LogComponentStats(carName, "RearWing", carStats.m_rearWing);
            LogComponentStats(carName, "FrontWing", carStats.m_frontWing);
            LogComponentStats(carName, "Suspension", carStats.m_suspension);
            LogDriverStats(carName, "Driver 1", carStats.m_driver1);
            LogDriverStats(carName, "Driver 2", carStats.m_driver2);

            HDebug.LogFormat("{0} Power Level = {1}. Car = {2}, Driver 1 = {3}, Driver 2 = {4}:",
                             carName, carStats.GetPowerLevel(), carPowerLevel, driver1PowerLevel, driver2PowerLevel);
        }

        private void LogComponentStats(string carName, string componentName, ComponentStats component)
        {
            int power = component.Power;
            int aero = component.Aero;
            int grip = component.Grip;
            int reliability = component.Reliability;
            float pitStopTime = component.PitStopTime;

            HDebug.LogFormat("{0} {1}: Power={2}, Aero={3}, Grip={4}, Reliability={5}, PitStopTime={6}. PowerLevel={7}",
                             carName, componentName, power, aero, grip, reliability, pitStopTime, component.PowerLevel);
        }

        private void LogDriverStats(string carName, string driverName, DriverStats driver)
        {
            int overtaking = driver.Overtaking;
            int blocking = driver.Blocking;
            int smoothness = driver.Smoothness;
            int fuelUse = driver.FuelUse;
            int tyreUse = driver.TyreUse;
            int wetnessAbility = driver.WetnessAbility;

            HDebug.LogFormat("{0} {1}: Overtaking={2}, Blocking={3}, Smoothness={4}, FuelUse={5}, TyreUse={6}, WetnessAbility={7}. PowerLevel={8}",
                             carName, driverName, overtaking, blocking, smoothness, fuelUse, tyreUse, wetnessAbility, driver.PowerLevel);
        }

        #endregion

        #region Message events
        /// <summary>
        /// [Server Only]
        /// A car has just finished a lap
        /// </summary>
        public event Action<CarFinishedLap>     OnCarHasFinishedLap;
        
        /// <summary>
        /// [Server Only]
        /// A car has entered the pits.
        /// </summary>
        public event Action<ServerCar>     OnCarEnterPit;
        
        /// <summary>
        /// [Server Only]
        /// A car has finished a sector.
        /// </summary>
        public event Action<int, float>     OnCarHasFinishedSector;
        
        /// <summary>
        /// Raised when the ranking of the drivers is updated.
        /// </summary>
        public event Action                 OnRankingsUpdated;
        
        public event Action<WeatherType>    OnWeatherChanged;
        
        #region Qualifying messages

        /// <summary>
        /// A player is ready to start qualification.
        /// </summary>
        /// <param name="playerIndex">Index of the player that is ready</param>
        public event Action<int>    OnPlayerReadyToStartQualifying;
        
        /// <summary>
        /// Message sent to a player when the other player has finished doing qualifying stuff.
        /// </summary>
        public event Action<int, bool>    OnPlayerFinishedQualifying;

        public event Action<QualifyingFinishCountdown>  OnQualifyFinishCountdown;
        /// <summary>
        /// Send out the qualifying results.
        /// </summary>
        public event Action OnQualifyingFinished;
        #endregion
        
        #region Race messages
        
        /// <summary>
        /// Notify the race countdown before race start.
        /// </summary>
        public event Action<int>            OnRaceCountdown;
        
        /// <summary>
        /// Callback when everyone is ready, the race starts.
        /// </summary>
        public event Action                 OnRaceStarted;
        
        /// <summary>
        /// Callback when everyone finished the race.
        /// </summary>
        public event Action                 OnRaceFinished;
        
        
        #endregion
        #endregion
        
        #region Server message handling

        /// <summary>
        /// Handle when one of the player gets disconnected.
        /// </summary>
        /// <param name="playerId">Disconnected player id.</param>
        public  void handleDisconnection( int playerId )
        {
            // Only a running instance handles forfeits. Disconnects are detected per update, so
            // the same player can be reported more than once, and this check stops forfeit
            // handling before the match starts or after it ends.
            if (GetState() != SimulationInstanceState.Running) return; // only send out race forfeit logic when the race starts. Because the server can only disconnect clients on upd, it's possible to try to forfeit the race multiple times when one player disconnects
            
            Cars.GetTeam( playerId ).ChangeToBot();
            
            // Only the first player to drop is recorded as forfeited and reported. A second
            // disconnect still switches that team to a bot, but it is not reported.
            if( LiveMatch && m_forfeitedPlayers.Length < 1)
            {
                // remember who forfeited
                m_forfeitedPlayers = new int[]{ playerId };
                
                // only report once the match has left the waiting for connection state
                if (m_raceMode != RaceMode.WaitingForConnection)
                {
                    if (m_restClient == null) m_restClient = new ServerRESTClient(ServiceToken);
                    if (!m_restClient.IsWaiting)
                    {
                        var boostGuids = new List<object>();
                        var boostUses = new List<object>();
                        var teamCars = Cars.GetTeamCars(playerId);       // find the cars on the team so we can find their boosts
                        foreach(var c in teamCars)
                        {
                            if(c.Boost != null && c.Boost.Used > 0)
                            {
                                boostGuids.Add(c.Boost.Guid);
                                // Boost use is sent as a negative count to deduct from the
                                // player's stock. Example: Used 2 is sent as -2.
                                boostUses.Add(c.Boost.Used * (-1));
                            }
                        }

                        m_restClient.ForfeitRace(m_series, playerId, boostGuids.ToArray(), boostUses.ToArray(), onRaceForfeitReported);
                    }
                }
            }
            
            // Clients are told about the bot swap even when nothing is reported to the web
            // service.
            notifyClients(new PlayerSwappedForBot());
        }
        #endregion

        #region Server RPC
        
        /// <summary>
        /// Replace the networking layer. Usefull for testing a lantency simulation layer.
        /// </summary>
        /// <param name="networking">Networking layer replacement</param>
        public void ReplaceNetworking( INetworkingServer networking )
        {
            m_networking = networking;
        }

        /// <summary>
        /// Make the server handle network messages.
        /// </summary>
        /// <param name="request">Received network UDP Message.</param>
        public void  HandleNetworkMessage( UDPMessageBase request )
        {
            var messageType = ( F1MessageTypes )request.GetMessagePayloadType();
            HDebug.LogFormat( "Server received {0} from player {1}", messageType, request.Header.playerId );
            // Every command runs inside this try, so a bad or malformed message is logged and
            // dropped and does not stop the simulation tick.
            try
            {
                switch( messageType )
                {
                    case F1MessageTypes.SetPitState:
                        cmdSetPitState( ( SetPitState )request ); 
                        break;
                    case F1MessageTypes.SetStartingTyres:
                        cmdSetStartingTyres( ( SetStartingTyres )request );
                        break;
                    case F1MessageTypes.SetBoost:
                        cmdPlayerSetBoost( ( SetBoost )request );
                        break;
                    case F1MessageTypes.SetDrivingStyle:
                        cmdSetDrivingStyle( ( SetDrivingStyle )request );
                        break;
                    case F1MessageTypes.QualifyingPlayerReadyUp:
                        cmdQualifyingReadyUp((QualifyingPlayerReadyUp)request);
                        break;
                    case F1MessageTypes.QualifyingPlayerLoaded:
                        cmdQualifyingPlayerLoaded((QualifyingPlayerLoaded)request);
                        break;
                    case F1MessageTypes.QualifyingPlayerFinishedAnim:
                        cmdQualifyingPlayerFinishedAnim((QualifyingPlayerFinishedAnim)request);
                        break;
                    case F1MessageTypes.ForfeitRace:
                        cmdForfeitRace((ForfeitRace)request);
                        break;
                    case F1MessageTypes.DebugMakeThisFinalLap:
                        CmdDebugMakeThisFinalLap();
                        break;
                    case F1MessageTypes.DebugEndMatch:
                        CmdDebugEndMatch((DebugEndMatch)request);
                        break;
                    case F1MessageTypes.DebugCarBreakdown:
                        CmdDebugCarBreakdown((DebugCarBreakdown)request);
                        break;
                    case F1MessageTypes.PurchaseBoosts:
                        cmdPlayerPurchaseBoosts((PurchaseBoosts)request);
                        break;
                }
            }
            catch( Exception e )
            {
                HDebug.LogFormat( "ERROR: Caught exception when handling message from player {0} {1}",  ( F1MessageTypes )request.GetMessagePayloadType(), request.Header.playerId);
                HDebug.Log(e.Message);
                HDebug.Log(e.StackTrace);
            }
        }

        /// <summary>
        /// Notify a player.
        /// </summary>
        /// <param name="request">UDP Message</param>
        /// <param name="playerId">Target id player.</param>
        public void notifyClient( UDPMessageBase request, int playerId )
        {
            // A null message is only logged here. It is still passed on to the networking layer.
            if( request == null )
            {
                try
                {
                    throw new ArgumentNullException("Trying to send a null UDPMessage to clients");
                }
                catch( ArgumentNullException e )
                {
                    HDebug.Log( "Tried to send null packet to clients" );
                    HDebug.Log( e.StackTrace );
                }
            }

            // Messages sent before Init creates the networking layer are dropped silently.
            if( m_networking == null )
                return;

            m_networking.SendMessageToClient( request, ( byte )playerId );
        }

        /// <summary>
        /// Sends a common message to all clients
        /// </summary>
        /// <param name="request">UDP message to send.</param>
        private void notifyClients( UDPMessageBase request )
        {
            if( request == null )
            {
                try
                {
                    throw new ArgumentNullException( "Trying to send a null UDPMessage to clients" );
                }
                catch( ArgumentNullException e )
                {
                    HDebug.Log("Tried to send null packet to clients");
                    HDebug.Log(e.StackTrace);
                }
            }

            if (m_networking == null)
                return;

            m_networking.SendMessageToClients(request);
        }
        /// <summary>
        /// Send a fast tick to the clients
        /// </summary>
        public void rpcRaceFastTick()
        {
            notifyClients( GetFastTick() );
        }

        /// <summary>
        /// Send a slow tick to the clients
        /// </summary>
        public void rpcRaceSlowTick()
        {
            notifyClients( GetSlowTick() );
        }
        #endregion

        #region Race Mode Handling
        /// <summary>
        /// Change the race mode and update it's state accordingly.
        /// </summary>
        /// <param name="mode">Mode we want to change to.</param>
        public void ChangeMode( RaceMode mode )
        {
            // Changing to the mode already set does nothing, so no exit or enter step runs twice.
            if( m_raceMode == mode )
                return;
            
            HDebug.LogFormat("Race mode {0}->{1}", m_raceMode, mode);

            // The exit step for the old mode always runs before the enter step for the new one.
            switch( m_raceMode )
            {
                case RaceMode.None:
                    break;
                case RaceMode.WaitingForConnection:
                    break;
                case RaceMode.Qualifying:
                    Cars.UpdateQualifyRanks();
                    break;
                case RaceMode.QualifyingEndCountdown:
                    // Leaving the qualifying end countdown is the moment each player is shown the
                    // opponent's boosts, after boost choices and purchases are closed.
                    RpcUpdateOpponentBoosts();
                    break;
                case RaceMode.RaceCountdown: { }
                    break;
                case RaceMode.Race:
                    exitRaceMode();
                    break;
                case RaceMode.Finished:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            
            switch( mode )
            {
                case RaceMode.None:
                    break;
                case RaceMode.WaitingForConnection:
                    break;
                case RaceMode.Qualifying:
                    enterQualifyingMode();
                    break;
                case RaceMode.QualifyingEndCountdown:
                    enterQualifyingCountdownMode();
                    break;
                case RaceMode.RaceCountdown:
                    enterRaceCountdownMode();
                    break;
                case RaceMode.Race:
                    enterRaceMode();
                    break;
                case RaceMode.Finished:
                    rpcRaceFinished();
                    break;
                default:
                    throw new ArgumentOutOfRangeException( "mode", mode, null );
            }
            // m_raceMode is updated only after the enter step. Enter handlers therefore still see
            // the previous mode, for example the ones that call SetSpeed-dependent code or the
            // command guards.
            m_raceMode = mode;
        }

        /// <summary>
        /// Reinitilise the variables that need it when we exit the race mode.
        /// </summary>
        private void exitRaceMode()
        {
            foreach( var car in Cars )
            {
                car.PittingThisLap = false;
                car.NextPitTyres = ETyreType.None;
            }
        }
        
        /// <summary>
        /// Enter the race mode.
        /// </summary>
        private void enterRaceMode()
        {
            prepareForStartOfRace();

            rpcRaceStarted();
            
            rpcSendWeatherUpdate();
        }

        /// <summary>
        /// This is when we hit the race start sequence
        /// </summary>
        private void enterRaceCountdownMode()
        {
            m_countdown = Rules.RaceStartCountdown;
            // The countdown is rounded up, so for example 2.4 seconds starts the whole-number
            // countdown at 3.
            m_countdownInt = HMathf.CeilToInt(m_countdown);
            prepareForStartOfRace();
        }

        /// <summary>
        /// This happens when qualifying is ended and we need to reveal the results on the client applications.
        /// </summary>
        private void enterQualifyingCountdownMode()
        {
            // The bot readies up at a random point, 5 to 11 seconds in, because the upper bound of
            // Next is exclusive.
            m_botReadyUpTime = Rnd.Next(5, 12);
            m_countdown = Rules.QualificationEndCountdown;
            m_countdownInt = HMathf.CeilToInt(m_countdown);
        }
        
        private void enterQualifyingMode()
        {
            // When team 1 is not a human player by the time qualifying starts, clients are told a
            // bot has taken the seat.
            if (Cars.GetTeam(1).Type != ECarType.Player)
            {
                notifyClients(new PlayerSwappedForBot());
            }
            resetTimers();
            Cars.UpdateTeamRankings();

            foreach( var car in Cars )
            {
                if (car.IsSafetyCar)
                {
                    car.SetupSafety();
                }
                else
                {
                    car.SetupQualifying();
                }
            }
            
            // update the weather one last time
            rpcSendWeatherUpdate();
        }

        /// <summary>
        /// Prepare the cars and race related stuff for the race to start.
        /// </summary>
        private void prepareForStartOfRace()
        {
            resetTimers();
            Cars.UpdateTeamRankings();

            foreach( var car in Cars )
            {
                if (car.IsSafetyCar)
                {
                    car.SetupSafety();
                }
                else
                {
                    car.SetupRace();
                }
            }

            // m_sentQualifyingResults is unset when qualifying was skipped. The cars then get
            // weather-appropriate tyres instead of keeping whatever qualifying would have left
            // them with.
            if (!m_sentQualifyingResults)
            {
                // if we bypassed the qualifying, set up the cars with the best tyres for the weather
                foreach (var car in Cars)
                {
                    car.CurrentTyres = Weather.ChooseBestTyresForWeather(car, car.IsAI);
                }
            }

            // send the race management tick, and the speed tick to prepare stuff in advance
            rpcRaceFastTick();
            rpcRaceSlowTick();
        }

        #endregion
        
        public RaceMode Mode => m_raceMode;

        
        /// <summary>
        /// Returns weither or not the race is over or not.
        /// </summary>
        /// <returns></returns>
        public bool IsRaceOver()
        {
            return ( m_raceMode == RaceMode.Finished );
        }
        
        /// <summary>
        /// Overwrite track layout
        /// </summary>
        /// <param name="layout">Track layout to be used</param>
        public void OverwriteTrackLayout( TrackLayout layout )
        {
            TrackLayout = layout;
            
            // remake all the spans for the new layout
            if (TrackLayout != null)
            {
                TrackLayout.SetupSpans();
            }
        }
        
        /// <summary>
        /// Adds a controllable car for a player to the track
        /// </summary>
        /// <param name="carType"></param>
        /// <param name="team"></param>
        /// <param name="loadout"></param>
        /// <returns>The team index of the new car</returns>
        public int AddTeam( ECarType carType, Team team, CarStats loadout )
        {
            // The new team's index is the team count before it is added, so teams are numbered 0,
            // 1, 2 in the order AddTeam is called. Init adds players first, which makes teams 0
            // and 1 the two players or a player and a bot rival.
            var index = Cars.NumTeams;
            for( int j = 0; j < k_driversPerTeam; ++j )
            {
                ServerCar car = new ServerCar();
                car.Type = carType;
                car.TeamIndex = index; 
                car.Team = team;
                car.Init( this, j, loadout );
            }
            // Teams are set up again after each addition, so team lookups reflect the new cars
            // straight away.
            Cars.SetUpTeams();
            return index;
        }

        public bool HavePlayersFinished()
        {
            int playerDrivers = 0;
            int playerDriversFinished = 0;
            foreach( var team in Cars.Teams )
            {
                // missing team ( no player / no rival try another team )
                if( team.IsPlayerOrRival == false )
                    continue;

                // start checking the cars to see how many finished ( or are still in the race )
                if( team.Cars[0].RemovedFromTrack && team.Cars[1].RemovedFromTrack )
                    return true;

                foreach( var car in team.Cars )
                {
                    if( car.IsPlayerOrRival == false )
                        continue;
                    
                    playerDrivers++;
                    // A car counts as finished once its lap counter passes LapCount. Example: with
                    // a 20-lap race, it is finished on lap 21. A retired car also counts as
                    // finished.
                    if (car.CurrentLap > LapCount || car.Retired)
                        playerDriversFinished++;
                }
            }

            // check the amount of finished players is equals the total amount of players
            return playerDriversFinished >= playerDrivers;
        }

        private void addSafetyCar()
        {
            m_safetyCar = new ServerCar();
            m_safetyCar.Type = ECarType.SafetyCar;
            m_safetyCar.TeamIndex = -1;
            m_safetyCar.Team = Team.Safety;
            m_safetyCar.Init( this, 0, m_safetyLoadout );
            
            Cars.SetUpTeams();
        }

        private void resetTimers()
        {
            m_elapsedRealTime = 0;
        }

        private bool isPlayerCarCloseToFinishingLap()
        {
            foreach( var c in Cars )
            {
                if( c.IsPlayerOrRival && c.LapProgress > 0.9f )
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Have all the cars qualified yet?
        /// </summary>
        /// <returns>True if they have, else false</returns>
        public bool haveAllCarsQualified()
        {
            foreach (var serverCar in Cars)
            {
                // A player car needs both its qualifying runs done and a time. An AI or bot car
                // only needs the time. The safety car is never waited for.
                if (serverCar.Type == ECarType.Player && !serverCar.HasFinishedQualifyingRuns)
                    return false; // player hasn't had all their qualifying runs this means they can't be done qualifying

                if (!serverCar.DidQualify && !serverCar.IsSafetyCar)
                    return false; // some car still hasn't got a qualifying time. 
            }

            return true;
        }

        /// <summary>
        /// Have any of the cars qualified yet?
        /// </summary>
        /// <returns>True if any has, else false</returns>
        private bool haveAnyCarsQualified()
        {
            foreach (var serverCar in Cars)
            {
                if (serverCar.DidQualify && !serverCar.IsSafetyCar)
                    return true; // a car other than the safety car qualified.
            }

            return false;
        }

        #region Faking race results

        public void fakeQualifyingResults()
        {
            HDebug.LogFormat("Qualifying weather: {0} {1}'C", Weather.QualifyingWeather, Weather.QualifyingTemperature.ToString("F1"));

            var timeRanges = getQualifyingTimeRanges();
            var worstSoftTime = timeRanges[0];
            var bestSoftTime = timeRanges[1];
            var worstHardTime = timeRanges[2];
            var bestHardTime = timeRanges[3];
            var worstWetTime = timeRanges[4];
            var bestWetTime = timeRanges[5];

            HDebug.LogFormat("Qualifying time ranges: Soft: {0}-{1}, Hard: {2}-{3}, Wet: {4}-{5}", worstSoftTime, bestSoftTime, worstHardTime, bestHardTime, worstWetTime, bestWetTime);

            foreach (var serverCar in Cars)
            {
                serverCar.FakeQualifyingResults(timeRanges);
            }
        }
        
        private float[] getQualifyingTimeRanges()
        {
            // The order is worst then best for soft, hard and wet. fakeQualifyingResults and
            // ServerCar.FakeQualifyingResults both read the array by these positions.
            var timeRanges = new[]
            {
                TrackData.worstSoftTime, TrackData.bestSoftTime, 
                TrackData.worstHardTime, TrackData.bestHardTime,
                TrackData.worstWetTime, TrackData.bestWetTime
            };

            // The ratio maps the qualifying temperature onto the range from cold to hot, clamped to
            // between 0 and 1. Example: cold 10, hot 40 and qualifying 25 give 0.5, so with
            // FakeHotLapMultiplier 1.1 every time is multiplied by 1.05. At 5 or at 50 the ratio
            // clamps to 0 or 1. HotTyreTemperature must differ from ColdTyreTemperature, or this
            // divides by zero.
            var temperatureRange = Rules.HotTyreTemperature - Rules.ColdTyreTemperature;
            var temperatureIncreaseRatio = HMathf.Clamp01((Weather.QualifyingTemperature - Rules.ColdTyreTemperature) / temperatureRange);
            var temperatureMultiplierMax = Rules.FakeHotLapMultiplier;
            var softWetMultiplierMax = Rules.FakeSoftWetLapMultiplier;
            var hardWetMultiplierMax = Rules.FakeHardWetMultiplier;
            var wetWetMultiplierMax = Rules.FakeWetWetMultiplier;

            // The temperature multiplier is 1 at or below the cold temperature, so cold weather
            // never shortens the base times.
            var temperatureMultiplier = HMathf.Lerp(1, temperatureMultiplierMax, temperatureIncreaseRatio);
            
            HDebug.LogFormat("Temperature is {0} so multiplying qualifying times by {1}", Weather.QualifyingTemperature, temperatureMultiplier);
            
            HDebug.LogFormat("Track is {0}", Weather.QualifyingWetness);

            for (int i = 0; i < timeRanges.Length; i++)
            {
                timeRanges[i] *= temperatureMultiplier;

                // on a wet track, apply the wet multipliers as well.
                if (Weather.QualifyingWetness == AITrackWetness.Wet)
                {
                    // Two entries, worst then best, for each tyre in turn.
                    switch (i / 2)
                    {
                        case 0: timeRanges[i] *= softWetMultiplierMax; break;
                        
                        case 1: timeRanges[i] *= hardWetMultiplierMax; break;
                            
                        case 2: timeRanges[i] *= wetWetMultiplierMax; break;
                    }
                }
            }

            return timeRanges;
        }

        #endregion

        #region Weather management
        public void updateWeather( float deltaTime )
        {
            int prevWeatherId = Weather.CurrentWeatherIndex;
            Weather.Advance( deltaTime );
            Weather.UpdateWetness( deltaTime, Rules);
            int newWeatherId = Weather.CurrentWeatherIndex;
            float temp = Weather.CurrentTemperature;

            // Clients are sent new weather only when the weather entry changes. Wetness and
            // temperature drift reach them through the slow tick.
            if( prevWeatherId != newWeatherId )
            {
                HDebug.LogFormat( "Weather is now {0} {1:F1}'C", Weather.GetWeather(), temp );
                rpcSendWeatherUpdate();
            }
        }

        #endregion

        #region Race Rpc messages
        
        /// <summary>
        /// Receive sent when a player has loaded the level 
        /// </summary>
        private void cmdQualifyingPlayerLoaded(QualifyingPlayerLoaded msg)
        {
            if (m_raceMode != RaceMode.WaitingForConnection)
            {
                HDebug.Log($"Warning! Discarded player {msg.Header.playerId} load message because the server was in {m_raceMode}");
                return;
            }
            
            HDebug.LogFormat("[Qualifying] Player {0} Loaded", msg.Header.playerId);

            // Load messages count only while the server is waiting for connections, and late or
            // repeated ones are discarded.
            Cars.GetTeam(msg.Header.playerId).m_readyToStartQualifying = true;
            
            OnPlayerReadyToStartQualifying?.Invoke(msg.Header.playerId);
        }

        private void cmdQualifyingPlayerFinishedAnim(QualifyingPlayerFinishedAnim msg)
        {
            if (m_raceMode != RaceMode.Qualifying)
            {
                HDebug.Log($"Warning! Discarded player {msg.Header.playerId} finishedAnim message because the server was in {m_raceMode}");
                return;
            }
            
            HDebug.LogFormat("[Qualifying] Player {0} Finished Anim", msg.Header.playerId);

            Cars.GetTeam(msg.Header.playerId).m_readyToStartQualifyingCountdown = true;
        }

        /// <summary>
        /// Receive sent when a player has readied up after qualifying.
        /// </summary>
        private void cmdQualifyingReadyUp(QualifyingPlayerReadyUp msg)
        {
            if (m_raceMode != RaceMode.QualifyingEndCountdown)
                return;
            
            HDebug.LogFormat("[Qualifying] Player {0} Readied up", msg.Header.playerId);

            Cars.GetTeam(msg.Header.playerId).m_qualifyingReadiedUp = msg.Ready;
            
            OnPlayerFinishedQualifying?.Invoke(msg.Header.playerId, msg.Ready);
        }

        #region Driver Management

        private void cmdSetStartingTyres( SetStartingTyres message )
        {
            // Starting tyres can be changed only while the grid is being set, during the
            // qualifying end countdown or the race countdown.
            if (m_raceMode != RaceMode.QualifyingEndCountdown && m_raceMode != RaceMode.RaceCountdown)
                return;

            if (message.DriverIndex < 0 || message.DriverIndex >= k_driversPerTeam)
                return;
            
            var car = Cars.GetCar( message.Header.playerId, message.DriverIndex );
            // A command from a team the server has turned into a bot hands control back to the
            // player before it is applied.
            if (car.Type != ECarType.Player)
            {
                // debug check for nothing will break
                HDebug.Log($"Trying to set driving style of {car}, but it's type is {car.Type}. Attempting fix...");
                Cars.GetTeam(message.Header.playerId).ChangeToPlayer();
            }
            car.CurrentTyres = message.TyreType;
        }
        
        private void cmdSetPitState( SetPitState message )
        {
            if (message.DriverIndex < 0 || message.DriverIndex >= k_driversPerTeam)
                return;

            var car = Cars.GetCar( message.Header.playerId, message.DriverIndex );
            if (car.Type != ECarType.Player)
            {
                // debug check for nothing will break
                HDebug.Log($"Trying to set driving style of {car}, but it's type is {car.Type}. Attempting fix...");
                Cars.GetTeam(message.Header.playerId).ChangeToPlayer();
            }
            car.NextPitTyres = (ETyreType)message.TyreType;
            // Sending None as the tyre type cancels a planned pit stop for this lap.
            car.PittingThisLap = car.NextPitTyres != ETyreType.None;
        }
        
        private void cmdSetDrivingStyle( SetDrivingStyle message )
        {
            // Driving style is accepted from the race countdown onward, so it can be chosen before
            // the lights go out.
            if( m_raceMode != RaceMode.Race && m_raceMode != RaceMode.RaceCountdown )
                return;

            if( message.DriverIndex < 0 || message.DriverIndex >= k_driversPerTeam )
                return;

            var car = Cars.GetCar( message.Header.playerId, message.DriverIndex );
            
            if (car.Type != ECarType.Player)
            {
                // debug check for nothing will break
                HDebug.Log($"Trying to set driving style of {car}, but it's type is {car.Type}. Attempting fix...");
                Cars.GetTeam(message.Header.playerId).ChangeToPlayer();
            }
            car.DrivingStyle = message.DrivingStyle;
        }
        
        public void cmdPlayerSetBoost(SetBoost message )
        {
            // In a live match, boosts can be changed only during the qualifying end countdown.
            // Other matches accept the command in any mode.
            if (LiveMatch && m_raceMode != RaceMode.QualifyingEndCountdown) return;            // boosts can only be set by player in countdown state (for live matches only)

            if (message == null || message.Header == null)
                throw new ArgumentNullException("message", "message or header is null in SetBoost");
            
            if (message.DriverIndex < 0 || message.DriverIndex >= k_driversPerTeam)
                throw new ArgumentNullException("DriverIndex", "Invalid driverIndex in SetBoost");

            var playerCar = Cars.GetCar(message.Header.playerId, message.DriverIndex);

            if (playerCar == null)
                throw new Exception($"Car {message.Header.playerId}-{message.DriverIndex} not found");
            
            // find the boost and set it on the car
            if (message.BoostId == Guid.Empty)
            {
                playerCar.Boost = null;
            }
            else
            {
                if (m_boosts == null)
                    throw new Exception("m_boosts is null");
                
                var playerId = message.Header.playerId;
                
                // A player with no boost list from the constructor just has the request logged and
                // ignored, not thrown, so the match carries on.
                if (playerId >= m_boosts.Length || m_boosts[playerId] == null)
                {
                    HDebug.Log($"Player {playerId} tried to equip boost {message.BoostId} to driver {message.DriverIndex} but no boosts were passed into the race constructor");
                    return;
                }
                
                foreach (var boost in m_boosts[playerId])
                {
                    // The first owned boost with this GUID and at least one remaining use is
                    // equipped. A boost with no uses left is treated as unrecognised.
                    if (boost == null || message.BoostId.ToString() != boost.Guid || boost.RemainingUses <= 0) continue;

                    playerCar.Boost = boost;
                    return;
                }
                
                HDebug.Log("ERROR Client tried to equip an unrecognised boost: " + message.BoostId);
            }
        }
        #endregion

        /// <summary>
        /// Purchase boosts midrace
        /// </summary>
        private void cmdPlayerPurchaseBoosts( PurchaseBoosts message )
        {
            // Purchases are accepted only during the qualifying end countdown, which is the same
            // window in which boosts can be equipped in live matches.
            if( m_raceMode != RaceMode.QualifyingEndCountdown ) // is the race in the countdown state?
            {
                HDebug.Log( "ERROR Player tried to purchase boosts during invalid race mode: " + m_raceMode );
                return;
            }

            if( message?.Header == null ) // is the message intact?
            {
                throw new ArgumentNullException( "[ServerRace] - message or header is null in PurchaseBoosts" );
            }

            // An empty store GUID is rejected. The exception is caught and logged by
            // HandleNetworkMessage, so the match keeps running.
            if( message.StoreEntryGuid == Guid.Empty ) // is the storeId intact?
            {
                throw new ArgumentNullException( "[ServerRace] - null storeEntryId in PurchaseBoosts" );
            }

            Guid storeEntryGuid = message.StoreEntryGuid;
            string storeEntryId = storeEntryGuid.ToString();

            // PurchaseIndex works as a per-store-entry sequence number. m_purchaseBoostCounts
            // holds how many purchases of that entry have been accepted so far. Example: with a
            // count of 1, a message with index 0 is a resend and is dropped, while index 1 is
            // processed and raises the count to 2.
            int purchaseCount = 0;
            if ( m_purchaseBoostCounts.ContainsKey( storeEntryId ) == true )
            {
                purchaseCount = m_purchaseBoostCounts[storeEntryId];
            }
            else
            {
                m_purchaseBoostCounts.Add( storeEntryId, 0 );
            }

            if ( message.PurchaseIndex < purchaseCount ) // is this a repeat purchase message?
            {
                return;
            }

            // The count is raised before the web service answers, so a resend that arrives while
            // the request is pending is already treated as a repeat.
            m_purchaseBoostCounts[storeEntryId]++; // await server response

            ushort playerId = message.Header.playerId;
            if( LiveMatch == true ) // is this a live match
            {
                // The callback runs later, when the web service answers, not inside this call.
                // m_restClient is created only by ReportMatchStart, handleDisconnection or
                // reportMatchResult, so a live match must have reported its start before a
                // purchase can reach this line.
                m_restClient.PurchaseBoosts( playerId, storeEntryGuid, delegate( bool success, IDictionary<string, object> response ) // make http request with rest client and await response
                {
                    if( success == true && response.ContainsKey( "errorCode" ) == false )
                    {
                        int boostDataIndex = -1; 

                        string boostId = response.ContainsKey( "boostId" ) == true ? response["boostId"].ToString().Replace( " ", string.Empty ) : string.Empty;
                        if( string.IsNullOrEmpty( boostId ) == true )
                        {
                            throw new ArgumentNullException( "[ServerRace] - boostId is null or empty which shoudn't be possible." );
                        }

                        int boostAmount = response.ContainsKey( "amount" ) == true ? Convert.ToInt32( response["amount"] ) : 0;
                        if( boostAmount <= 0 )
                        {
                            throw new ArgumentNullException( "[ServerRace] - Boost purchase amount is 0 which shoudn't be possible." );
                        }

                        int hardCurrency = response.ContainsKey("hardCurrency") == true ? Convert.ToInt32( response["hardCurrency"] ) : -1;
                        if( hardCurrency < 0 )
                        {
                            throw new ArgumentNullException("[ServerRace] - Hard currency amount is less than 0 which shoudn't be possible.");
                        }
                        
                        // playerId indexes m_boosts directly, so it must be 0 or 1 and that
                        // player's array must be non-null.
                        List<BoostRaceData> boostDataList = m_boosts[playerId].ToList();
                        for( int i = 0; i < boostDataList.Count; i++ )
                        {
                            BoostRaceData boostData = boostDataList[i];
                            if( boostData != null && boostId == boostData.Guid )
                            {
                                boostDataIndex = i;
                                break;
                            }
                        }

                        if( boostDataIndex < 0 )
                        {
                            throw new ArgumentNullException( "[ServerRace] - Boost not found with boostId '" + boostId + "', which shoudn't be possible." );
                        }

                        // Owned grows in place on the shared BoostRaceData. The array is then
                        // rebuilt and stored back under the same player index.
                        boostDataList[boostDataIndex].Owned += boostAmount; // add new boosts for player
                        m_boosts[playerId] = boostDataList.ToArray();
                        notifyClient( new BoostPurchased( storeEntryId, boostId, boostAmount, hardCurrency ), playerId ); // notify the purchasing player
                    }
                    else
                    {
                        // A failed request with no "errorCode" key is logged as error code 0.
                        int errorCode = response.ContainsKey("errorCode") == true ? Convert.ToInt32( response["errorCode"] ) : 0;
                        HDebug.Log( "[ServerRace] - Client tried to purchase boosts with the guid '" + storeEntryGuid + "', but it failed with errorCode '" + errorCode + "'." );
                        // A failed purchase gives the slot back, so the client can retry with the
                        // same PurchaseIndex and have it accepted.
                        m_purchaseBoostCounts[storeEntryId]--;
                    }
                } );
            }
            else // local device only
            {
                HDebug.Log( "ERROR Player tried to purchase boosts during a local match which is not yet supported" );
                return;
            }
        }

        private void cmdForfeitRace( ForfeitRace message )
        {
            var playerId = message.Header.playerId;
            
            // log debug
            HDebug.LogError($"cmdForfeitRace. Player {playerId} disconnected.");

            m_networking.DisconnectPlayer(playerId);
        }

        #region Debug Client Commands

        public void CmdDebugMakeThisFinalLap()
        {
            if( !AllowDebugCommands )
                return;

            // The new final lap is the highest lap reached by any player car, and never lower than
            // 1. The race then ends when that lap is completed.
            int lastLap = 1;
            for( int i = 0; i < Cars.NumCars; i++ )
            {
                var car = Cars.GetCar( i );

                if( car.IsPlayer )
                    lastLap = HMathf.Max(lastLap, car.CurrentLap);
            }

            LapCount = lastLap;
        }

        public void CmdDebugEndMatch( DebugEndMatch request )
        {
            if( !AllowDebugCommands )
                return;
            
            HDebug.Log($"Server received debug end match, winner = {request.WinningTeam}");

            for( int i = 0; i < Cars.NumCars; i++ )
            {
                var car = Cars.GetCar( i );
                // Every car is put on the final lap. Only the chosen team is moved to the end of
                // the track, and all other cars are eliminated, so the requested team finishes
                // first.
                car.DebugSetLap( LapCount );

                if( car.TeamIndex == request.WinningTeam )
                {
                    car.DebugSetTrackDistance(TrackLayout.TrackDistance);
                }
                else
                {
                    car.DebugSetTrackDistance(0f); // place them at the start of the track to be brief
                    car.DebugEliminateCar();
                }
            }

            // Setting this to zero makes the next normal UpdateRaceRank run straight away, so the
            // debug finishing order is ranked without waiting up to a second.
            m_nextUpdateRank = 0;

            // start the finishing sequence.
            m_isRaceFinishing = true;
            // This starts the same end-of-race sequence as a normal finish, with the usual
            // TimeAtEndOfRace delay.
            m_raceFinishingTimer = Rules.TimeAtEndOfRace;
        }
        
        public void CmdDebugCarBreakdown( DebugCarBreakdown request )
        {
            if( !AllowDebugCommands )
                return;

            // The car index comes straight from the client and is used unchecked, but only when
            // debug commands are allowed.
            Cars.GetCar( (int)request.CarIndex ).Crash();
        }

        #endregion
        #endregion

        #region Client RPC Messages
        public void rpcCarHasFinishedSector(int carIndex, int lap, int sector, float raceTime)
        {
            OnCarHasFinishedSector?.Invoke(carIndex, raceTime);
            notifyClients( new CarFinishedSector( carIndex, lap, sector, raceTime ) );
        }

        public void rpcCarHasFinishedLap(int carIndex, float lapTime)
        {
            var carFinishedLap = new CarFinishedLap( carIndex, lapTime );
            OnCarHasFinishedLap?.Invoke(carFinishedLap);
            notifyClients( carFinishedLap );
        }

        /// <summary>
        /// Send out the qualifying results.
        /// </summary>
        public void RpcQualifyingResults()
        {
            HDebug.Log("Sending qualifying results");
            float[] qualifyingTimes = new float[Cars.NumCars];
            for( int i = 0; i < Cars.NumCars; i++ )
            {
                qualifyingTimes[i] = Cars.GetCar( i ).BestQualifyingLapTime;
            }
            
            WeatherType weather = Weather.QualifyingWeather;

            // send the players their own results
            byte temperature = ( byte )HMathf.RoundToInt(Weather.QualifyingTemperature);
            
            // Only human-controlled teams get the results message. Bot and AI teams are skipped.
            foreach (var team in Cars.Teams)
            {
                if (team.Type != ECarType.Player)
                    continue;

                // There are always four runs: driver 0 run 1 and run 2, then driver 1 run 1 and
                // run 2. The client reads them by this order.
                var qualifyingRuns = new QualifyingRun[4];
                qualifyingRuns[0] = team.Cars[0].GetQualifyingRun( 1 );
                qualifyingRuns[1] = team.Cars[0].GetQualifyingRun( 2 );
                qualifyingRuns[2] = team.Cars[1].GetQualifyingRun( 1 );
                qualifyingRuns[3] = team.Cars[1].GetQualifyingRun( 2 );

                HDebug.Log("Sending qualifying results to: " + team.Index);
                notifyClient(new QualifyingResults(weather, temperature, qualifyingTimes, qualifyingRuns), team.Index);
            }
            
            OnQualifyingFinished?.Invoke();
        }

        /// <summary>
        /// Send the race count down event (3,2,1)
        /// </summary>
        /// <param name="count">Remaining time to start</param>
        public void RpcRaceCountDown( int count )
        {
            OnRaceCountdown?.Invoke(count);
            notifyClients( new RaceCountDown((byte)count));
        }

        /// <summary>
        /// Send the race start event to players.
        /// </summary>
        private void rpcRaceStarted()
        {
            OnRaceStarted?.Invoke();
            notifyClients( new RaceStarted());
        }

        private void rpcRaceFinished()
        {
            OnRaceFinished?.Invoke();

            // set instance state to finished.
            SetState(SimulationInstanceState.ReadyToStop);
        }

        /// <summary>
        /// Notify both player of the finish countdown tick.
        /// </summary>
        /// <param name="count">Remianing time to start race</param>
        public void RpcQualifyingFinishCountdown( int count )
        {
            var t0 = Cars.GetTeam(0);
            var t1 = Cars.GetTeam(1);

            // Each player's message carries the other team's ready flag, so msg0 goes to team 0
            // and reports team 1.
            var msg0 = new QualifyingFinishCountdown((ushort)count, t1.m_qualifyingReadiedUp);
            var msg1 = new QualifyingFinishCountdown((ushort)count, t0.m_qualifyingReadiedUp);
            
            OnQualifyFinishCountdown?.Invoke(msg0);

            if (t0.Type == ECarType.Player)
                notifyClient(msg0, 0);
            
            if (t1.Type == ECarType.Player)
                notifyClient(msg1, 1);
        }

        /// <summary>
        /// Notify both players of the readiness of one player.
        /// </summary>
        /// <param name="teamIndex">Index of the player readied up</param>
        /// <param name="ready">Is the player ready or not</param>
        public void RpcQualifyingPlayerReadyUp( int teamIndex, bool ready )
        {
            Cars.GetTeam( teamIndex ).m_qualifyingReadiedUp = ready;
            
            OnPlayerFinishedQualifying?.Invoke(teamIndex, ready);
        }

        /// <summary>
        /// Player car starts a tyre change pit stop
        /// </summary>
        /// <param name="carIndex">Index of the car</param>
        /// <param name="nextTyres">Type of tyre being used (or should be used next lap)</param>
        internal void rpcBeginPitStop( int carIndex, ETyreType nextTyres )
        {
            notifyClients( new TyresChangeStart( carIndex, nextTyres ) );
            
            OnCarEnterPit?.Invoke(Cars.GetCar(carIndex));
        }

        public void RpcTeamLiveries()
        {
            foreach( var team in Cars.Teams )
            {
                // Liveries are indexed by team index, so only the two player or bot-rival teams,
                // indices 0 and 1, are sent. AI teams are left out.
                if( team.Type != ECarType.Player && team.Type != ECarType.AIBot )
                    continue;
                
                var livery = m_liveries[team.Index];
                notifyClients( new UpdateTeamLivery(team.Index, livery.Livery, livery.ColourPrimary, livery.ColourSecondary, livery.ColourTertiary) );
            }
        }

        public void RpcUpdateOpponentBoosts()
        {
            for( int i = 0; i < m_boosts.Length; i++ )
            {
                var msg = new UpdateOpponentBoosts( m_boosts[i] );
                // This assumes exactly two players. Player 0's boosts go to 1 and player 1's go to
                // 0.
                var opponentId = 1 - i;
                notifyClient( msg, opponentId ); // send the boost info of each player to their opponent..
            }
        }
        
        
        #region Weather
        private void rpcSendWeatherUpdate()
        {
            // The weather sent covers three entries, indices 0 to 2, each with a temperature
            // rounded to a byte.
            var weathers = new[] {
                Weather.GetWeather( 0 ),
                Weather.GetWeather( 1 ),
                Weather.GetWeather( 2 )
            };

            var temperatures =  new[] {
                ( byte )HMathf.RoundToInt( Weather.GetTemperature(0)),
                ( byte )HMathf.RoundToInt( Weather.GetTemperature(1)),
                ( byte )HMathf.RoundToInt( Weather.GetTemperature(2))
            };

            // The change time is sent as an absolute race time, current elapsed time plus the time
            // remaining, so clients do not need to know when the message was sent. Example: at 120
            // s with 45 s to go, it sends 165.
            float changeTime = m_elapsedRealTime + Weather.GetTimeToNextWeather();

            notifyClients( new WeatherUpdate( changeTime, weathers, temperatures ) );

            OnWeatherChanged?.Invoke( Weather.GetWeather() );
        }
        #endregion
        #endregion

        #region Match execute
        /// <summary>
        /// Initialise the weather, the networking and the cars of the match.
        /// </summary>
        public void Init()
        {
            // Weather takes the shared Rnd, so its randomness comes from the same time-based seed
            // the constructor set.
            Weather.Init(Rnd);
            m_networking = new ServerToClientNetworking(this, m_playerStats.Length, k_tickRateMs, m_playerConnectionSecrets);
            
            // safety car is always the same and never changes
            addSafetyCar();
            
            // create cars and the defined loadouts
            for( int i = 0; i < m_playerStats.Length; ++i )
                AddTeam( ECarType.Player, Team.Player, m_playerStats[i] );

            // create cars and the defined loadouts
            if (m_botRivalStats != null)
            {
                for (int i = 0; i < m_botRivalStats.Length; ++i)
                    AddTeam(ECarType.AIBot, Team.Rival, m_botRivalStats[i]);
            }

            // add ai cars
            for( int i = 0; i < m_aiTeamStats.Length; ++i )
            {
                // AI teams follow the two player teams in the Team enum, starting at 2. Reaching
                // Team.Safety means the enum has no more racing teams, and validateSetup also caps
                // AI teams at 10.
                Team team = (Team) ( i + 2 );
                if( team == Team.Safety )
                    throw new ArgumentException("Too many teams!");
                
            
                AddTeam( ECarType.AI, team, m_aiTeamStats[i] );
            }
        }
        
        /// <summary>
        /// Signal the server that it can start it's work.
        /// </summary>
        public virtual void Start()
        {
            HDebug.Log(string.Format("Starting match, Live: {0}", LiveMatch));
            
            // The instance must be Running before any disconnect is treated as a forfeit.
            SetState( SimulationInstanceState.Running );
            
            ChangeMode( RaceMode.WaitingForConnection );
        }

        /// <summary>
        /// Check the pre-match setup complies with F1 (eg. a track name is passed in, player names (optional) are passed in.) This method throws exceptions for any issues.)
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="ArgumentNullException"></exception>
        private void validateSetup()
        {
            if( m_playerNames.Length != m_playerSocialIDs.Length )
            {
                throw new ArgumentException( string.Format( "Mismatch: {0} player names passed in != {1} social IDs", m_playerNames.Length, m_playerSocialIDs.Length ) );
            }

            if( Weather == null )
            {
                throw new ArgumentException("Weather has not been assigned in constructor");
            }

            if (Rules == null)
            {
                throw new ArgumentException("Rules have not been assigned in constructor");
            }

            // ugly, should be in car manager
            if (m_aiTeamStats.Length > 10)
            {
                throw new ArgumentException("There are only 10 AI teams defined, trying to add " + m_aiTeamStats.Length);
            }

            if (TrackData == null)
            {
                throw new ArgumentException("Server Track Data is null");
            }

            if (TrackLayout == null && LiveMatch)
            {
                throw new ArgumentException($"Track layout ({TrackGuid}) is null");
            }
            
            if( string.IsNullOrEmpty( TrackData.trackGuid ) )
            {
                throw new ArgumentException( "Track guid is null or empty" );
            }
            
            if( HMathf.Approximately( TrackData.bestHardTime, 0f ) )
            {
                throw new ArgumentException( "Track qualifying times are 0" );
            }

            HDebug.LogFormat( "Players: {0}", m_playerStats.Length );
            if (m_botRivalStats != null)
            {
                HDebug.LogFormat("Bot Rivals: {0}", m_botRivalStats.Length);
            }

            if (m_aiTeamStats != null)
            {
                HDebug.LogFormat( "AI teams: {0}", m_aiTeamStats.Length );
            }
            
            if( m_boosts == null )
            {
                throw new ArgumentNullException( "m_boosts", "Null boosts array" );
            }

            if( m_liveries == null )
            {
                throw new ArgumentNullException( "m_liveries", "Liveries array is null" );
            }
        }

        public void ReportMatchStart()
        {
            if (LiveMatch)
            {
                if (m_restClient == null)
                    m_restClient = new ServerRESTClient(ServiceToken);

                if (!m_restClient.IsWaiting)
                {
                    Console.WriteLine("Reporting MatchStart");
                    m_restClient.StartRace(m_series, onRaceStartReported);
                }
            }
            else
            {
                // Non-live matches skip the web service and go straight to qualifying.
                onRaceStartReported(true, null);
            }
        }
        

        private void onRaceStartReported(bool success, IDictionary<string, object> response)
        {
            HDebug.Log("Race Start reported " + success);

            // Qualifying starts whether or not the report succeeded.
            ChangeMode(RaceMode.Qualifying);
        }
        #endregion

        /// <summary>
        /// Stop the current match.
        /// </summary>
        public virtual void Stop()
        {
            // Stop is called again on every tick once the match is over. Results are reported once,
            // on the first call that finds no other request pending, while RaceFinished is resent
            // on every call until the timeout runs out.
            try
            {
                if (!m_reportedResults)
                {
                    m_winningTeam = GetWinningTeam();
                    HDebug.LogFormat("Player {0} Wins!", m_winningTeam);
                    m_reportedResults = reportMatchResult(m_winningTeam,onRaceEndReported);
                }

                // write out the final game over result
                m_networking.SendMessageToClients(new RaceFinished((byte) m_winningTeam));

                // This counts down one fixed tick per call, whatever time really passed. Example:
                // the 10 second default over 0.033 per tick lasts about 303 calls.
                RaceEndMessageTimeout -= k_tickRate;
                if (RaceEndMessageTimeout <= 0f) // once the timeout has counted down close the connection
                {
                    SetState(SimulationInstanceState.Stopping); // time to ditch the race instance
                }
            }
            catch (Exception e)
            {
                // Any exception while stopping moves the instance straight to Stopping, so a
                // failed report cannot keep the instance alive.
                SetState(SimulationInstanceState.Stopping);
                HDebug.Log(e);
            }
        }
        
        /// <summary>
        /// False while an earlier request is still pending, so the result is sent on a later call.
        /// </summary>
        private bool reportMatchResult(int winningTeam, Action<bool, IDictionary<string, object>> callback)
        {
            // For non-live matches the callback runs straight away, with no web request.
            if (!LiveMatch)
            {
                callback(true, null);
                return true;
            }
            
            if (m_restClient == null)
                m_restClient = new ServerRESTClient(ServiceToken);

            if (m_restClient.IsWaiting)
                return false;
            
            var rawScores = new object[2];
            var boostGuidArray = new List<object>[2];
            var boostUseArray = new List<object>[2];
            
            // pass forfeited player ids to the server
            var forfeitedPlayers = new object[m_forfeitedPlayers.Length];
            for (int i = 0; i < m_forfeitedPlayers.Length; i++) forfeitedPlayers[i] = m_forfeitedPlayers[i];

            int[] allPlayerIndexes = { 0, 1 };
            foreach (var playerId in allPlayerIndexes)
            {
                var team = Cars.GetTeam(playerId);
                // A team no longer under human control scores 0 in the report, whatever it earned
                // after the bot took over.
                rawScores[playerId] = team.Type == ECarType.Player ? team.Score : 0;
                var teamCars = Cars.GetTeamCars(playerId);
                foreach (var car in teamCars)
                {
                    if (car.Boost != null && car.Boost.Used > 0)
                    {
                        if (boostGuidArray[playerId] == null)
                            boostGuidArray[playerId] = new List<object>();
                        if (boostUseArray[playerId] == null)
                            boostUseArray[playerId] = new List<object>();

                        boostGuidArray[playerId].Add(car.Boost.Guid);
                        boostUseArray[playerId].Add(car.Boost.Used * (-1));
                    }
                }
            }

            // plop player social IDs in, there will always be 2 players in a league race
            var playerSocialIDs = new object[2];
            for (int i = 0; i < playerSocialIDs.Length; i++)
            {
                // A social ID of 0 is sent as null, so a missing ID is never reported as the
                // number 0.
                if (i < m_playerSocialIDs.Length && m_playerSocialIDs[i] != 0)
                    playerSocialIDs[i] = m_playerSocialIDs[i];
                else
                    playerSocialIDs[i] = null;
            }
            
            m_restClient.EndRace( m_series, winningTeam, boostGuidArray, boostUseArray, rawScores, forfeitedPlayers, playerSocialIDs, callback );
            return true;
        }
        
        /// <summary>
        /// Returns the index of the winning player.
        /// -1 if Draw.
        /// </summary>
        public int GetWinningTeam()
        {
            // Only player or rival teams with a race rank below 99 can win.
            var playerTeams = Cars.Teams.Where(t => t.IsPlayerOrRival && t.HighestRaceRank < 99);
            HDebug.Log("[GetWinningTeam] number of player teams: " + playerTeams.Count());

            // if all the players are bots/not human, return no-one as the winner (no one get's flags)
            if (playerTeams.All(info => info.Type != ECarType.Player))
            {
                HDebug.Log("[GetWinningTeam] no players connected, return -1 (draw)");
                return -1;
            }

            // the highest score wins, ties are broken by the best race rank
            var orderedByScore = playerTeams.OrderByDescending(t => t.Score).ThenBy(t => t.HighestRaceRank).ToArray();
            for (int i = 0; i < orderedByScore.Length; i++)
            {
                HDebug.Log($"[GetWinningTeam] Team ({i}): Team index: {orderedByScore[i].Index}, Score: {orderedByScore[i].Score}, HighestRaceRank: {orderedByScore[i].HighestRaceRank}");
            }

            if (orderedByScore.Length > 0)
            {
                HDebug.Log($"[GetWinningTeam] Return first team as winner, index: {orderedByScore[0].Index}");
                return orderedByScore[0].Index;
            }

            HDebug.Log("[GetWinningTeam] No ranked teams found, return -1 (draw)");
            return -1;
        }

        private void onRaceEndReported(bool success, IDictionary<string, object> response)
        {
            HDebug.Log($"Race end reported, success: {success}");
        }

        private void onRaceForfeitReported(bool success, IDictionary<string, object> response)
        {
            HDebug.Log($"Player forfeit reported, success {success}");
        }
        #region Race modes
        
        /// <summary>
        /// Abort the match when starting the game failed.
        /// </summary>
        public void Abort()
        {
            foreach( var c in Cars )
            {
                // Every car forfeits before the mode moves to Finished, which sets the instance
                // state to Finished.
                c.ForfeitRace();
            }
            
            ChangeMode( RaceMode.Finished );
        }

        /// <summary>
        /// Updates the race server.
        /// </summary>
        public void UpdateTick()
        {
            m_matchRunner.UpdateTick();   
        }
        #endregion
        
        #region Instance interface
        public IList<ISessionMessageHandler> GetSessions()
        {
            return ( m_networking.GetSessions() );
        }

        public SimulationInstanceState GetState()
        {
            return ( m_instanceState );
        }

        public void SetState(SimulationInstanceState state)
        {
            HDebug.LogFormat("STATE CHANGE: {0} => {1}", m_instanceState, state);
            m_instanceState = state;
        }

        public int GetUpdateFrequencyInMilliseconds() => k_tickRateMs;

        public void SetId(byte id) => m_instanceId = id;

        public byte GetId() => m_instanceId;

        public void SetSpeed(float speed)
        {
            if( ( m_raceMode == RaceMode.Qualifying ) || ( m_raceMode == RaceMode.QualifyingEndCountdown ) )
            {
                // The speed multiplies the rules' base warp and does not compound on the current
                // scale. A speed set outside the four qualifying and race modes is ignored.
                m_qualifyingTimeScale = Rules.QualifyingTimeWarp * speed;
            }
            else if( ( m_raceMode == RaceMode.RaceCountdown ) || ( m_raceMode == RaceMode.Race ) )
            {
                m_raceTimeScale = Rules.TimeWarp * speed;
            }
        }

        #endregion

        public void OverrideGridPositions(int[] carIndices)
        {
            for (int i = 0; i < carIndices.Length; i++)
            {
                var car = Cars.GetCar(carIndices[i]);
                // Grid positions are 1-based in array order. Example: {4, 0} puts car 4 first and
                // car 0 second for both race and qualifying rank.
                car.RaceRank = i + 1;
                car.QualifyingRank = i + 1;
            }
        }
        
        /// <summary>
        /// Restarts the race with all cars set up again (debug only).
        /// </summary>
        public void DebugRestartRace()
        {
            if( !AllowDebugCommands )
                return;

            resetTimers();
            Cars.UpdateTeamRankings();

            foreach (var serverCar in Cars)
            {
                if (serverCar.IsSafetyCar)
                {
                    serverCar.SetupSafety();
                }
                else
                {
                    serverCar.SetupRace();
                }
            }
            
            rpcRaceFastTick();
        }

        /// <summary>
        /// Return the RaceTickFast that represents the fast tick state of this race.
        /// </summary>
        public RaceTickFast GetFastTick()
        {
            var carFastTicks = GetCarFastTicks();

            return new RaceTickFast( carFastTicks, m_elapsedRealTime);
        }

        /// <summary>
        /// Returns the CarTickFasts for every car in the race.
        /// </summary>
        public CarTickFast[] GetCarFastTicks()
        {
            CarTickFast[] carFastTicks = new CarTickFast[Cars.NumCars];
            for( int i = 0; i < carFastTicks.Length; i++)
            {
                var car = Cars.GetCar( i );
                carFastTicks[i] = car.GetCarFastTick();
            }

            return carFastTicks;
        }
        
        /// <summary>
        /// Return the RaceTickSlow that represents the slow tick state of this race.
        /// </summary>
        public RaceTickSlow GetSlowTick()
        {
            CarTickSlow[] carTicks = GetCarSlowTicks();
            
            // Wetness is sent as a whole percentage. Example: 0.37 is sent as 37. It is expected
            // to be in 0 to 1 so that it fits in a byte.
            byte trackWetness = (byte)HMathf.RoundToInt( Weather.m_trackWetness * 100.0f ); 
            byte temperature = ( byte )HMathf.RoundToInt(Weather.CurrentTemperature);

            return new RaceTickSlow( trackWetness, temperature, carTicks );
        }

        /// <summary>
        /// Returns the CarTickSlows for every car in the race.
        /// </summary>
        public CarTickSlow[] GetCarSlowTicks()
        {
            CarTickSlow[] carTicks = new CarTickSlow[Cars.NumCars]; 
            for( int i = 0; i < Cars.NumCars; i++ )
            {
                var car = Cars.GetCar( i );
                carTicks[i] = car.GetSlowTick();
            }

            return carTicks;
        }

        /// <summary>
        /// Returns the CarTickAdjuncts for every car in the race.
        /// </summary>
        public CarTickAdjunct[] GetCarTickAdjuncts()
        {
            CarTickAdjunct[] carTicks = new CarTickAdjunct[Cars.NumCars]; 
            for( int i = 0; i < Cars.NumCars; i++ )
            {
                var car = Cars.GetCar( i );
                carTicks[i] = car.CreateTickAdjunct();
            }

            return carTicks;
        }

        #region Update mode

        /// <summary>
        /// Updates the race ranks, at most once per second unless forced.
        /// </summary>
        /// <param name="dt">The tick rate</param>
        public virtual void UpdateRaceRank(float dt, bool force = false)
        {
            // Without force, the rank update runs about once a second of simulated time. Adding 1
            // instead of setting it to 1 keeps the leftover time. Example: with dt 0.033, the
            // timer starts at 1, reaches -0.023 after 31 ticks, runs the update, and restarts at
            // 0.977.
            if( !force )
            {
                NextUpdateRank -= dt;
                if( NextUpdateRank > 0 )
                    return;

                NextUpdateRank += 1;
            }

            // run updates
            Cars.UpdateRaceRank();
            Cars.UpdateTeamRankings();
            Cars.UpdateGapTimes();
        }
        
        #endregion

        #region Properties

        public float QualifyingTimeScale
        {
            get => m_qualifyingTimeScale;
            set => m_qualifyingTimeScale = value;
        }

        public float RaceTimeScale
        {
            get => m_raceTimeScale;
            set => m_raceTimeScale = value;
        }

        public float NextUpdateRank
        {
            get => m_nextUpdateRank;
            set => m_nextUpdateRank = value;
        }

        public bool IsRaceFinishing
        {
            get => m_isRaceFinishing;
            set => m_isRaceFinishing = value;
        }

        public float RaceFinishingTimer
        {
            get => m_raceFinishingTimer;
            set => m_raceFinishingTimer = value;
        }

        public float RaceEndMessageTimeout
        {
            get => m_raceEndMessageTimeout;
            set => m_raceEndMessageTimeout = value;
        }

        public INetworkingServer Networking
        {
            get => m_networking;
            set => m_networking = value;
        }

        public List<SessionInfo.SessionConnectionState> PreviousConnectionStates
        {
            get => m_previousConnectionStates;
            set => m_previousConnectionStates = value;
        }
        
        public string[] PlayerNames
        {
            get => m_playerNames;
            set => m_playerNames = value;
        }

        public long[] PlayerSocialIDs
        {
            get => m_playerSocialIDs;
            set => m_playerSocialIDs = value;
        }

        public int[] PlayerFlags
        {
            get => m_playerFlags;
            set => m_playerFlags = value;
        }

        #endregion

        public enum ESafetyCarState
        {
            NotInPlay,
            WaitingInPit,
            LeavingPit,
            Racing
        }
    }
}
