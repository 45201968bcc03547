/*
 * Byte identifiers for commentary lines: the race start, first-lap weather and lap milestones,
 * then event remarks such as overtakes, pit stops, damage, retirements, records and lead changes.
 * Values follow declaration order, so inserting a member renumbers every member after it.
 */
namespace QuaroLia
{
    public enum ECommentId : byte
    {
        RaceStart,
        Weather_FirstLap_Sunny,
        Weather_FirstLap_RainPredicted,
        Weather_FirstLap_Raining,
        Weather_RainHoldingOff,
        AboutToRain,
        FirstLapOver,
        TwoLapsToGo,
        FinalLap,

        NewBestLap,
        PitStop,
        PitStopWithTyreChange,
        Overtake,
        SafetyCarIn,
        TookDamage,
        CrashedOut,
        OutOfFuel,
        LapStarts,
        NewSectorRecord,
        AttemptingBlock,
        AttemptingOvertake,
        PlayerTakesLead,
        OpponentTakesLead,
        OvertakeMultiple,
        FallBehind,
        SafetyCarOut
    }
}
