/*
 * Lists the lifecycle states a simulation instance moves through, and the contract it offers:
 * init, start, stop and abort calls, a periodic tick at its own update interval, a byte id, and
 * its session handlers.
 */
using System.Collections.Generic;

namespace Zalnovia.Core.UDP
{
    public enum SimulationInstanceState
    {
        ReadyToStart,
        Starting,
        Running,
        ReadyToStop,
        Stopping,
        ReadyToQuit,
        Abort
    }

    public interface ISimulationInstance
    {
        string ServiceToken
        {
            get;
            set;
        }

        void Init();

        void Start();

        void Stop();

        void Abort();

        void UpdateTick();

        IList<ISessionMessageHandler> GetSessions();

        SimulationInstanceState GetState();

        int GetUpdateFrequencyInMilliseconds();

        void SetId(byte id);

        byte GetId();
    }
}
