using System;
using QuaroLia.Messages;

namespace QuaroLia
{
    public class LocalPredictionRace
    {
        public void UpdateTick() { throw new NotImplementedException("issue 6"); }
        public RaceTickFast GetFastTick() { throw new NotImplementedException("issue 6"); }
        public void ReconcileWithTick(RaceTickFast tick) { throw new NotImplementedException("issue 6"); }
    }
}
