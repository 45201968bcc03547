/*
 * Declares the networking contracts. A client takes an IClientNetworkReceiver, sends UDP messages
 * to the server, runs Start, Update and Stop, reports session info, and writes logs and race
 * results. A server sends to one client, to all clients or to all but one, can return message
 * handles, disconnects players, lists sessions and connection states, and is updated.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;

namespace QuaroLia
{
    public interface INetworkingClient
    {
        void SetClient(IClientNetworkReceiver receiver);
        void SendMessageToServer(Zalnovia.Core.UDP.UDPMessageBase msg);
        void Update();
        void Start();
        void Stop();
        Zalnovia.Core.UDP.SessionInfo GetSessionInfo();
        void WriteLogs();
        void WriteRaceResults(int raceNum, bool didWin);
        void AddLog(string log);
    }

    public interface INetworkingServer
    {
        void SendMessageToClient(Zalnovia.Core.UDP.UDPMessageBase msg, byte playerId);
        void SendMessageToClients(Zalnovia.Core.UDP.UDPMessageBase msg);
        Zalnovia.Core.UDP.MessageHandle[] SendMessageToClientsWithHandle(Zalnovia.Core.UDP.UDPMessageBase msg);
        void SendMessageToOtherClients(ushort playerId, Zalnovia.Core.UDP.UDPMessageBase msg);
        void DisconnectPlayer(int playerID);
        System.Collections.Generic.IList<Zalnovia.Core.UDP.ISessionMessageHandler> GetSessions();
        System.Collections.Generic.IList<Zalnovia.Core.UDP.SessionInfo.SessionConnectionState> GetConnectionState();
        void Update();
    }
}
