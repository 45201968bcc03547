/*
 * Lists the wire protocol ids, with 0xFF as INVALID, and the contract to set up one protocol on a
 * port, start, stop, send and receive.
 */
namespace Zalnovia.Core.UDP
{
    public enum ProtocolIds
    {
        UDPBase = 0,
        Prototype = 1,
        F1 = 2,
        INVALID = 0xFF
    }

    public interface IUDPConnectionManager
    {
        void Init(int protocolPort, ProtocolIds protId);

        void Start();
        void Stop();

        void Send();
        void Receive(); 
    }
}
