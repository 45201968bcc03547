/*
 * Waits on a networking client for the outcome of matchmaking. A RaceReady message is stored and
 * moves the state to Success, while Redirect and any other payload type are only logged. Callers
 * poll m_state and GetRaceReady after pumping Update, which forwards to the networking client once
 * one has been set.
 */
using QuaroLia.Messages;
using Zalnovia.Core.UDP;
using System;

namespace QuaroLia
{
    public class MatchmakingAwaiter : IClientNetworkReceiver
    {
        public enum MatchmakingState
        {
            Waiting,
            Success,
            Failure
        }

        private INetworkingClient m_networkingClient;

        private RaceReady m_raceReadyMessage;
        /// <summary>
        /// Starts at Waiting, the enum's first value.
        /// </summary>
        public MatchmakingState m_state;

        public int PlayerTeamIndex => 0;

        public RaceReady GetRaceReady()
        {
            // Returns null until a RaceReady message has been handled.
            return m_raceReadyMessage;
        }

        public void SetNetworkingClient(INetworkingClient client)
        {
            m_networkingClient = client;
        }

        public void HandleNetworkMessage(UDPMessageBase request)
        {
            try
            {
                int payloadType = request.GetMessagePayloadType();

                switch (payloadType)
                {
                    case (int)F1MessageTypes.RaceReady:
                        HDebug.Log("MatchmakingAwaiter received RaceReady");
                        OnRaceReady((RaceReady)request);
                        break;
                    case (int)F1MessageTypes.Redirect:
                        HDebug.Log("MatchmakingAwaiter received Redirect");
                        break;
                    default:
                        HDebug.LogErrorFormat("Matchmaking awaiter received unhandled message type {0} - {1}", payloadType, (F1MessageTypes)payloadType);
                        break;
                }
            }
            catch (InvalidCastException exception)
            {
                // Reached when a payload type says RaceReady but the object is some other class.
                // The message is logged and dropped.
                HDebug.LogErrorFormat("Couldn't cast message to correct type: {0} to {1}", request.GetMessagePayloadType(), request.GetType());
                HDebug.LogError(exception.Message);
            }
        }

        private void OnRaceReady(RaceReady msg)
        {
            m_raceReadyMessage = msg;
            m_state = MatchmakingState.Success;
        }

        public void Update()
        {
            if (m_networkingClient != null)
            {
                m_networkingClient.Update();
            }
        }
    }
}
