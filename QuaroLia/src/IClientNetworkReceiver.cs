/*
 * Callbacks for incoming UDP messages; the client side also exposes a team index and the server
 * side an id.
 */
using UnityEngine;
using Zalnovia.Core.UDP;
public interface IClientNetworkReceiver
{
    int PlayerTeamIndex { get; }
    void HandleNetworkMessage(UDPMessageBase request);
}
public interface IServerNetworkingReceiver
{
    void HandleNetworkMessage(UDPMessageBase request);
    byte GetId();
}
