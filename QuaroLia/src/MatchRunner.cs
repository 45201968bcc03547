using System;
using System.Linq;
using QuaroLia.Messages;
using UnityEngineNetStandard;
using Zalnovia.Core.UDP;

namespace QuaroLia
{
    /// <summary>
    /// Runs a match on the race's own tick: every UpdateTick is one ServerRace.k_tickRate step
    /// that watches the players' connections and moves the race through its modes, from waiting
    /// for the players to the end of the race, then stops the instance.
    /// </summary>
    public class MatchRunner
    {
        /// <summary>
        /// Seconds of the race's tick time between two slow ticks.
        /// </summary>
        private const float k_slowTickInterval = 1f;

        private readonly ServerRace m_race;
        private RaceMode m_lastMode = RaceMode.None;
        private float m_slowTickTimer;

        public MatchRunner(ServerRace race)
        {
            m_race = race;
            Simulator = new RaceSimulator(race);
        }

        public RaceSimulator Simulator { get; }

        public void UpdateTick()
        {
            SimulationInstanceState state = m_race.GetState();
            // Stop is called every tick until its message timeout moves the instance to Stopping.
            if (state == SimulationInstanceState.ReadyToStop)
            {
                m_race.Stop();
                return;
            }
            if (state != SimulationInstanceState.Running)
                return;

            if ((DateTime.Now - m_race.CreatedAt).TotalSeconds > ServerRace.k_maxLifespanSeconds)
            {
                HDebug.Log("Match exceeded its lifespan, aborting");
                m_race.Abort();
                return;
            }

            m_race.Networking?.Update();
            updateConnections();

            RaceMode mode = m_race.Mode;
            bool entered = mode != m_lastMode;
            m_lastMode = mode;
            switch (mode)
            {
                case RaceMode.WaitingForConnection:
                    updateWaitingForConnection();
                    break;
                case RaceMode.Qualifying:
                    updateQualifying();
                    break;
                case RaceMode.QualifyingEndCountdown:
                    updateQualifyingEndCountdown(entered);
                    break;
                case RaceMode.RaceCountdown:
                    updateRaceCountdown(entered);
                    break;
                case RaceMode.Race:
                    updateRace();
                    break;
            }
        }

        /// <summary>
        /// A player who drops is handed to a bot; a player who comes back is told the current mode.
        /// </summary>
        private void updateConnections()
        {
            var states = m_race.Networking?.GetConnectionState();
            var previous = m_race.PreviousConnectionStates;
            if (states == null)
                return;
            for (int playerId = 0; playerId < states.Count && playerId < previous.Count; playerId++)
            {
                var current = states[playerId];
                if (current == previous[playerId])
                    continue;
                previous[playerId] = current;
                if (current == SessionInfo.SessionConnectionState.Disconnected || current == SessionInfo.SessionConnectionState.ForceDisconnected)
                    m_race.handleDisconnection(playerId);
                else if (current == SessionInfo.SessionConnectionState.Connected)
                    m_race.notifyClient(new RaceModeSync(m_race.Mode), playerId);
            }
        }

        private void updateWaitingForConnection()
        {
            if (!m_race.Cars.Teams.All(t => t.m_readyToStartQualifying))
                return;
            m_race.RpcTeamLiveries();
            m_race.ReportMatchStart();
        }

        private void updateQualifying()
        {
            if (!m_race.m_sentQualifyingResults)
            {
                m_race.fakeQualifyingResults();
                m_race.RpcQualifyingResults();
                m_race.m_sentQualifyingResults = true;
            }
            if (m_race.haveAllCarsQualified() && m_race.Cars.Teams.All(t => t.m_readyToStartQualifyingCountdown))
                m_race.ChangeMode(RaceMode.QualifyingEndCountdown);
        }

        private void updateQualifyingEndCountdown(bool entered)
        {
            if (entered)
                m_race.RpcQualifyingFinishCountdown(m_race.m_countdownInt);
            if (countDown())
                m_race.RpcQualifyingFinishCountdown(m_race.m_countdownInt);

            // Bot rivals ready up a few seconds in, as a player would.
            float elapsed = m_race.Rules.QualificationEndCountdown - m_race.m_countdown;
            foreach (var team in m_race.Cars.Teams)
            {
                if (team.Type == ECarType.AIBot && !team.m_qualifyingReadiedUp && elapsed >= m_race.m_botReadyUpTime)
                    m_race.RpcQualifyingPlayerReadyUp(team.Index, true);
            }

            bool allReady = m_race.Cars.Teams.Where(t => t.IsPlayerOrRival).All(t => t.m_qualifyingReadiedUp);
            if (m_race.m_countdown <= 0f || allReady)
                m_race.ChangeMode(RaceMode.RaceCountdown);
        }

        private void updateRaceCountdown(bool entered)
        {
            if (entered)
                m_race.RpcRaceCountDown(m_race.m_countdownInt);
            if (countDown() && m_race.m_countdownInt > 0)
                m_race.RpcRaceCountDown(m_race.m_countdownInt);
            if (m_race.m_countdown <= 0f)
                m_race.ChangeMode(RaceMode.Race);
        }

        /// <summary>
        /// Counts the countdown down by one tick; true when its whole-second count changed.
        /// </summary>
        private bool countDown()
        {
            m_race.m_countdown -= ServerRace.k_tickRate;
            int count = HMathf.Max(0, HMathf.CeilToInt(m_race.m_countdown));
            if (count == m_race.m_countdownInt)
                return false;
            m_race.m_countdownInt = count;
            return true;
        }

        /// <summary>
        /// One tick of the race simulation: sub-steps by the race's time scale as qualifying does,
        /// then the weather and the ranks.
        /// </summary>
        public void SimulateRaceTick()
        {
            float timeScale = m_race.RaceTimeScale;
            int numIterations = (int)(timeScale + 0.5f);
            float singleDeltaTime = ServerRace.k_tickRate * timeScale;
            if (numIterations > 1)
                singleDeltaTime /= numIterations;
            else
                numIterations = 1;

            for (int i = 0; i < numIterations; i++)
            {
                m_race.m_elapsedRealTime += singleDeltaTime / timeScale;
                Simulator.FixedUpdate(singleDeltaTime);
                Simulator.RaceUpdate(singleDeltaTime);
            }

            m_race.updateWeather(ServerRace.k_tickRate);
            m_race.UpdateRaceRank(ServerRace.k_tickRate);
        }

        /// <summary>
        /// Simulates and sends the tick, and ends the race a while after the players have finished.
        /// </summary>
        private void updateRace()
        {
            SimulateRaceTick();
            m_race.rpcRaceFastTick();
            m_slowTickTimer -= ServerRace.k_tickRate;
            if (m_slowTickTimer <= 0f)
            {
                m_slowTickTimer += k_slowTickInterval;
                m_race.rpcRaceSlowTick();
            }

            if (!m_race.IsRaceFinishing && m_race.HavePlayersFinished())
            {
                m_race.IsRaceFinishing = true;
                m_race.RaceFinishingTimer = m_race.Rules.TimeAtEndOfRace;
            }
            if (m_race.IsRaceFinishing)
            {
                m_race.RaceFinishingTimer -= ServerRace.k_tickRate;
                if (m_race.RaceFinishingTimer <= 0f)
                {
                    m_race.UpdateRaceRank(0f, true);
                    m_race.ChangeMode(RaceMode.Finished);
                }
            }
        }
    }
}
