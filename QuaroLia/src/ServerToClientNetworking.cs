/*
 * Owns one server-side session per player and fans outgoing messages out to them. Sessions and
 * their last seen connection states sit in two lists kept at the same positions, and Update
 * refreshes those states and passes each message a session has received on to the
 * IServerNetworkingReceiver.
 */
using System.Collections.Generic;
using Zalnovia.Core.UDP;

namespace QuaroLia
{
	public class ServerToClientNetworking : INetworkingServer
	{
		public IServerNetworkingReceiver m_server;
		private int m_numPlayers = 2;
		private List<ServerSessionMessageHandler> m_playerSessions = new List<ServerSessionMessageHandler>();
		private List<SessionInfo.SessionConnectionState> m_playerPreviousStates = new List<SessionInfo.SessionConnectionState>();

		public ServerToClientNetworking(IServerNetworkingReceiver server, int numPlayers, int tickRate, string[] secrets)
		{
			m_numPlayers = numPlayers;
			m_server = server;

			// secrets must hold at least numPlayers entries; the loop index i goes into each
			// SessionInfo and picks its secret.
			for (ushort i = 0; i < m_numPlayers; i++)
			{
				var sessionInfo = new SessionInfo(ProtocolIds.F1, 2,
					m_server.GetId(), i, true);
				sessionInfo.updateFrequencyInMilliseconds = tickRate;
				sessionInfo.SetSecret(secrets[i]);
				m_playerSessions.Add(new ServerSessionMessageHandler(sessionInfo, new F1UDPMessageFactory()));
				// Seeds the parallel state list so Update can compare index for index.
				m_playerPreviousStates.Add(sessionInfo.GetState());
			}
		}
		
		public MessageHandle[] SendMessageToClientsWithHandle(UDPMessageBase msg)
		{
			List<MessageHandle> handles = new List<MessageHandle>();
			for (int i = 0; i < m_playerSessions.Count; i++)
			{
				handles.Add(m_playerSessions[i].QueueSendMessageWithHandle(msg));
			}

			return handles.ToArray();
		}

		public void SendMessageToClients(UDPMessageBase msg)
		{
			for (int i = 0; i < m_playerSessions.Count; i++)
			{
				m_playerSessions[i].QueueSendMessage(msg);
			}
		}
		
		public void SendMessageToClient(UDPMessageBase msg, byte playerId)
		{
			for (int i = 0; i < m_playerSessions.Count; i++)
			{
				// Stops at the first session whose playerId matches; no match sends nothing.
				if (m_playerSessions[i].GetSessionInfo().playerId == playerId)
				{
					m_playerSessions[i].QueueSendMessage(msg);
					break;
				}
			}
		}
		
		public void SendMessageToOtherClients(ushort playerId, UDPMessageBase msg)
		{
			for (int i = 0; i < m_playerSessions.Count; i++)
			{
				if (m_playerSessions[i].GetSessionInfo().playerId != playerId)
				{
					m_playerSessions[i].QueueSendMessage(msg);
				}
			}
		}

		public IList<ISessionMessageHandler> GetSessions()
		{
			// Copies the list into an array, so changing the result leaves m_playerSessions
			// intact.
			return m_playerSessions.ToArray();
		}
		
		public IList<SessionInfo.SessionConnectionState> GetConnectionState()
		{
			// Returns the live list rather than a copy, so later Update calls show through it.
			return m_playerPreviousStates;
		}

		public void DisconnectPlayer(int playerID)
		{
			HDebug.Log($"Attempting to force disconnect {playerID}");
			foreach (var session in m_playerSessions)
			{
				var s = session.GetSessionInfo();
				// Every matching session is disconnected, not just the first, and an unknown id
				// only logs the attempt.
				if (s.playerId == playerID)
				{
					s.ForceDisconnect();
					HDebug.Log($"Force disconnected {playerID}");
				}
			}
		}

		public void Update()
		{
			for (var i = 0; i < m_playerSessions.Count; i++)
			{
				var nextState = m_playerSessions[i].GetSessionInfo().GetState();
				var previousState = m_playerPreviousStates[i];
				if (nextState != previousState)
				{
					m_playerPreviousStates[i] = nextState;
				}

				var messages = m_playerSessions[i].GetReceivedMessages();
				foreach (var msg in messages)
				{
					m_server.HandleNetworkMessage(msg);
				}
			}
		}
	}
}
