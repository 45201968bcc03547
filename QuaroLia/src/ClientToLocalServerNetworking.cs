/*
 * Stands in for a network transport inside one process, handing messages between client receivers
 * and one server receiver by direct calls. Every send serializes the message with one shared
 * writer into a 1024-byte buffer and reads it back. The factory then builds a new message object
 * from the payload type, so receivers get a copy rather than the sender's instance. Copies sent to
 * the server carry only the sender's playerId in a fresh header. SendMessageToClient and
 * SendMessageToClients stamp a sequence number from a shared counter instead. Session, logging and
 * lifecycle members are empty or return null.
 */
using Zalnovia.Core.UDP;
using System;
using System.Collections.Generic;

namespace QuaroLia
{
    public class ClientToLocalServerNetworking : INetworkingClient, INetworkingServer
    {
        F1UDPMessageFactory m_factory = new F1UDPMessageFactory();
        List<IClientNetworkReceiver> m_clients;
        IServerNetworkingReceiver m_server;
        /// <summary>
        /// Starts at 0 and is post-incremented once per single or broadcast send, not once per
        /// recipient.
        /// </summary>
        uint m_sequenceNum;
        byte[] m_buffer;
        ByteWriter m_writer;

        /// <summary>
        /// Used by the Local Match simulator, takes messages from the client and sends to the local server
        /// </summary>
        /// <param name="server">Server instance.</param>
        public ClientToLocalServerNetworking(IServerNetworkingReceiver server)
        {
            m_server = server;
            m_clients = new List<IClientNetworkReceiver>();
            m_sequenceNum = 0;

            m_buffer = new byte[1024];
            // The writer wraps m_buffer from offset 0, and every send resets it before
            // serializing.
            m_writer = new AndroidByteWriter(m_buffer, 0);
        }

        public void AddClient(IClientNetworkReceiver client)
        {
            // There is no duplicate check, so a receiver added twice gets each broadcast twice.
            m_clients.Add(client);
        }

        public void SendMessageToServer(UDPMessageBase msg)
        {
            // serialize and deserialize to create a new to of the message
            ByteArrayReader reader = GetByteArrayReaderFromMessage(msg);

            // The factory chooses the class to build from the payload type alone. The header
            // assigned next replaces whatever header the copy had, so only playerId reaches the
            // server.
            UDPMessageBase messageCopy = m_factory.DeserializeMessage(msg.GetMessagePayloadType(), reader);
            // The server sees the player id the sender set.
            messageCopy.Header = new ZalnoviaUDPProtocolHeader { playerId = msg.Header.playerId };

            // send the message
            m_server.HandleNetworkMessage(messageCopy);
        }

        public void SetClient(IClientNetworkReceiver client)
        {
            // Replaces every registered receiver with this single one.
            m_clients.Clear();
            m_clients.Add(client);
        }

        public ByteArrayReader GetByteArrayReaderFromMessage(UDPMessageBase msg)
        {
            m_writer.Reset();
            msg.Serialize(m_writer);

            ByteArrayReader reader = new ByteArrayReader();
            // Only the first Count bytes are exposed, so leftover bytes from a longer earlier
            // message are not read.
            reader.SetBytes(m_writer.Data, m_writer.Count);

            return reader;
        }

        public void SendMessageToClient(UDPMessageBase msg, byte playerId)
        {
            // serialize and deserialize to create a new to of the message
            ByteArrayReader reader = GetByteArrayReaderFromMessage(msg);

            UDPMessageBase messageCopy = m_factory.DeserializeMessage(msg.GetMessagePayloadType(), reader);
            messageCopy.Header = new ZalnoviaUDPProtocolHeader { sequence = m_sequenceNum++ };

            // send the message
            for (int i = 0; i < m_clients.Count; ++i)
            {
                // Matches playerId against each receiver's PlayerTeamIndex and stops at the first
                // hit. If nothing matches, the message is dropped, though a sequence number was
                // still used.
                if (m_clients[i].PlayerTeamIndex == playerId)
                {
                    m_clients[i].HandleNetworkMessage(messageCopy);
                    break;
                }
            }
        }

        public void SendMessageToClients(UDPMessageBase msg)
        {
            // serialize and deserialize to create a new to of the message
            ByteArrayReader reader = GetByteArrayReaderFromMessage(msg);

            UDPMessageBase messageCopy = m_factory.DeserializeMessage(msg.GetMessagePayloadType(), reader);
            messageCopy.Header = new ZalnoviaUDPProtocolHeader { sequence = m_sequenceNum++ };

            // send the message
            for (int i = 0; i < m_clients.Count; ++i)
            {
                // Every receiver gets the same copy instance, not a copy each.
                m_clients[i].HandleNetworkMessage(messageCopy);
            }
        }

        public MessageHandle[] SendMessageToClientsWithHandle(UDPMessageBase msg)
        {
            ByteArrayReader reader = GetByteArrayReaderFromMessage(msg);

            // Unlike SendMessageToClient and SendMessageToClients, this send assigns no new
            // header.
            UDPMessageBase messageCopy = m_factory.DeserializeMessage(msg.GetMessagePayloadType(), reader);

            // send the message
            MessageHandle[] handles = new MessageHandle[m_clients.Count];
            for (int i = 0; i < m_clients.Count; ++i)
            {
                m_clients[i].HandleNetworkMessage(messageCopy);

                handles[i] = new MessageHandle();
                // Delivery is a direct synchronous call, so each handle is marked confirmed as
                // soon as the receiver returns.
                handles[i].OnConfirmReceived();
            }

            return handles;
        }

        public void SendMessageToOtherClients(ushort playerid, UDPMessageBase msg)
        {
            m_writer.Reset();
            msg.Serialize(m_writer);

            ByteArrayReader reader = new ByteArrayReader();
            reader.SetBytes(m_writer.Data, m_writer.Count);

            // serialize and deserialize to create a new to of the message
            UDPMessageBase messageCopy = m_factory.DeserializeMessage(msg.GetMessagePayloadType(), reader);

            // send the message
            for (int i = 0; i < m_clients.Count; ++i)
            {
                // Every receiver except the one whose PlayerTeamIndex equals playerid gets the
                // shared copy, and no header is assigned.
                if (m_clients[i].PlayerTeamIndex != playerid)
                {
                    m_clients[i].HandleNetworkMessage(messageCopy);
                }
            }
        }

        public void DisconnectPlayer(int playerID)
        {
            HDebug.Log($"Player {playerID} disconnected from local match");
        }

        public IList<SessionInfo.SessionConnectionState> GetConnectionState()
        {
            List<SessionInfo.SessionConnectionState> list = new List<SessionInfo.SessionConnectionState>();
            for (int i = 0; i < m_clients.Count; ++i)
            {
                // Adds one Connected entry per registered receiver, in list order.
                list.Add(SessionInfo.SessionConnectionState.Connected);
            }

            return list;
        }

        public IList<ISessionMessageHandler> GetSessions() { return null; }
        public void Start() { }
        public void Stop() { }
        public SessionInfo GetSessionInfo() { return null; }
        public void Update() { }
        public void WriteLogs() { }
        public void AddLog(string log) { }
        public void WriteRaceResults(int raceNum, bool didWin) { }
    }
}
