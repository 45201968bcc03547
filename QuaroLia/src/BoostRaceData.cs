using System;

namespace QuaroLia
{
    /// <summary>
    /// A player's stock of one boost for this race. IsActive marks a boost equipped on a car, which
    /// the opponent is shown.
    /// </summary>
    [Serializable]
    public class BoostRaceData
    {
        public string Guid;
        public int Owned;
        public int Used;
        public bool IsActive;

        public int RemainingUses => Owned - Used;
    }
}
