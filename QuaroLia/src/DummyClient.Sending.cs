using System;
using Zalnovia.Core.UDP;
using QuaroLia.Messages;

namespace QuaroLia
{
    /// <summary>
    /// A client created to simulate random car setups for qualifying times
    /// </summary>
    public partial class DummyClient : IClientNetworkReceiver
    {
        /// <summary>
        /// Called if specified to do so by the particular derived class behaviour
        /// Notify the class to update after a set interval, this class does not auto update on the grounds of performance and battery life
        /// </summary>
        public void Update() { }

        /// <summary>
        /// Seeded with a constant in the constructor, so each client picks the same setup sequence
        /// on every run.
        /// </summary>
        Random r;
        INetworkingClient m_networkingClient;

        public int PlayerTeamIndex { get; set; }

        /// <summary>
        /// Team index doubles as the player id used to route messages to this client.
        /// </summary>
        public DummyClient(ushort teamIndex)
        {
            int seed = 123;
            r = new Random(seed);
            PlayerTeamIndex = teamIndex;
        }

        /// <summary>
        /// Set up a random vald combination
        /// </summary>
        private void sendUpdatedQualifyingSetup()
        {
            // all tyres are always useful in rain
            ETyreType tyreType = ETyreType.Wet;
            // Next(3) gives 0, 1 or 2; 0 falls to default and keeps Wet, so each tyre has equal
            // odds.
            int newTyreIndex = r.Next(3);

            switch (newTyreIndex)
            {
                case 1:
                    tyreType = ETyreType.Hard;
                    break;
                case 2:
                    tyreType = ETyreType.Soft;
                    break;
                default:
                    break;
            }

            // NextDouble is in [0, 1), so aero and gear fall in (0, 1]; e.g. 0.25 gives 0.75.
            float aero = 1f - (float)r.NextDouble();
            float gear = 1f - (float)r.NextDouble();

            QualifyingSendOut sendOutRequest = new QualifyingSendOut(
                ServerQualifyingStats.DriverIndex, tyreType, aero, gear);

            SendNetworkMessage(sendOutRequest);
        }

        public void SetNetworkingClient(INetworkingClient networkingClient)
        {
            m_networkingClient = networkingClient;
        }

        /// <summary>
        /// Send a new request from this client
        /// </summary>
        /// <param name="request">message type</param>
        public void SendNetworkMessage<T>(T request) where T : UDPMessageBase
        {
            UDPReliableMessageBase messageBase = request as UDPReliableMessageBase;
            if (messageBase != null)
            {
                // MaxValue marks the sequence as unassigned; the local link overwrites the header
                // before delivery anyway.
                messageBase.Header = new ZalnoviaUDPProtocolHeader { sequence = UInt32.MaxValue, playerId = (byte)PlayerTeamIndex };
                m_networkingClient.SendMessageToServer(messageBase);
            }
            else
            {
                request.Header = new ZalnoviaUDPProtocolHeader { sequence = UInt32.MaxValue, playerId = (byte)PlayerTeamIndex };
                m_networkingClient.SendMessageToServer(request);
            }
        }

        public void OnDestroy() { }
    }
}
