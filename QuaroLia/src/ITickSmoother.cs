/*
 * Takes RaceTickFast messages in through PutTick and returns one for a time step through GetTick.
 */
using QuaroLia.Messages;
using UnityEngine;

namespace QuaroLia {
  public interface ITickSmoother {
    string DebugString { get; }
    RaceTickFast GetTick(float dt);
    void PutTick(RaceTickFast tick);
  }
}
