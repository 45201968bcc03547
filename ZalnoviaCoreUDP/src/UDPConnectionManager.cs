using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Zalnovia.Core.UDP
{
	/// <summary>
	/// One UDP socket shared by the sessions of the registered instances: datagrams are routed to
	/// the session whose session id and player id match their header, and each session's messages
	/// are sent to its remoteAddress (learnt from its last valid datagram, or preset by a client).
	/// Send and Receive never block; call them every tick.
	/// </summary>
	public class UDPConnectionManager : IUDPConnectionManager
	{
		private IPAddress m_bindAddress;
		private UdpClient m_udpClient;
		private List<ISimulationInstance> m_instances = new List<ISimulationInstance>();
		private ByteWriter m_writer = new ByteWriter();
		private ByteArrayReader m_reader = new ByteArrayReader();

		public UDPConnectionManager() : this(IPAddress.Loopback)
		{
		}

		public UDPConnectionManager(IPAddress bindAddress)
		{
			m_bindAddress = bindAddress;
		}

		/// <summary>
		/// The bound port, set by Init (useful when Init was given port 0).
		/// </summary>
		public int Port
		{
			get;
			private set;
		}

		/// <summary>
		/// Binds the socket. protId is not used here: each session checks its own protocol.
		/// </summary>
		public void Init(int protocolPort, ProtocolIds protId)
		{
			m_udpClient = new UdpClient(new IPEndPoint(m_bindAddress, protocolPort));
			Port = ((IPEndPoint)m_udpClient.Client.LocalEndPoint).Port;
		}

		public void Start()
		{
		}

		public void Stop()
		{
			if (m_udpClient != null)
			{
				m_udpClient.Close();
				m_udpClient = null;
			}
		}

		public void RegisterInstance(ISimulationInstance instance)
		{
			m_instances.Add(instance);
		}

		private IEnumerable<ISessionMessageHandler> sessions()
		{
			foreach (ISimulationInstance instance in m_instances)
			{
				IList<ISessionMessageHandler> sessions = instance.GetSessions();
				if (sessions == null)
				{
					continue;
				}
				foreach (ISessionMessageHandler session in sessions)
				{
					if (!session.ShouldUnregister)
					{
						yield return session;
					}
				}
			}
		}

		public void Receive()
		{
			if (m_udpClient == null)
			{
				return;
			}
			try
			{
				while (m_udpClient.Available > 0)
				{
					IPEndPoint remote = null;
					byte[] data = m_udpClient.Receive(ref remote);
					ZalnoviaUDPProtocolHeader header = new ZalnoviaUDPProtocolHeader();
					m_reader.SetBytes(data, data.Length);
					try
					{
						header.DeSerialize(m_reader);
					}
					catch (IndexOutOfRangeException)
					{
						continue;
					}
					foreach (ISessionMessageHandler session in sessions())
					{
						SessionInfo info = session.GetSessionInfo();
						if (info.sessionID == header.sessionID && info.playerId == header.playerId)
						{
							session.RecievePacket(new ReceivedPacket(data, data.Length, remote));
							break;
						}
					}
				}
			}
			catch (SocketException)
			{
				// An ICMP port unreachable for an earlier send can surface here as ConnectionReset.
			}
		}

		public void Send()
		{
			if (m_udpClient == null)
			{
				return;
			}
			foreach (ISessionMessageHandler session in sessions())
			{
				IPEndPoint remote = session.GetSessionInfo().remoteAddress;
				if (remote == null)
				{
					continue;
				}
				foreach (UDPMessageBase message in session.GetMessagesToSend())
				{
					m_writer.Reset();
					message.SerializeHeader(m_writer);
					message.Serialize(m_writer);
					try
					{
						m_udpClient.Send(m_writer.Data, m_writer.Count, remote);
					}
					catch (SocketException)
					{
						// Lost like any datagram; reliable messages are resent.
					}
				}
			}
		}
	}
}
