/*
 * Numbers the network message kinds: qualifying, race start and ticks, laps and sectors, weather,
 * mode sync, forfeits and bot swaps, debug commands, boost purchases and livery updates.
 */
using Zalnovia.Core.UDP;
using UnityEngine;
namespace QuaroLia
{
    public enum F1MessageTypes
    {
        QualifyingPlayerLoaded = 0,
        QualifyingSendOut = 1,

        // Qualifying
        QualifyingPlayerReadyUp = 2,
        SetPitState = 3,
        SetDrivingStyle = 4,
        SetBoost = 5,
        SetStartingTyres = 6,

        QualifyingResults = 7,
        /// <summary>
        /// From here on, values count up implicitly from 7, so this member is 8 and RaceTickSlow,
        /// the last one, is 31.
        /// </summary>
        QualifyingFinishCountdown,

        OtherPlayerReadyUp,

        RaceReady,
        RaceCountdown,
        RaceStarted,
        RaceFinished,
        RaceTickFast,

        CarHasFinishedLap,
        TyresChangeStart,

        CarHasFinishedSector,

        ScheduleWeatherChange,

        RaceModeSync,

        QualifyingPlayerFinishedAnim,

        ForfeitRace,
        PlayerSwappedForBot,
        Redirect,
        DebugMakeThisFinalLap,
        DebugEndMatch,
        DebugCarBreakdown,

        PurchaseBoosts,
        BoostPurchased,

        UpdateTeamLivery,
        UpdateOpponentBoosts,

        RaceTickSlow,
    }
}
