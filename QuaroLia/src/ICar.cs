/*
 * A view of a car for race logic. It gives indices, team, race and qualifying ranks (both
 * settable), score, track distance and lap progress, pit, finish and retirement flags, type
 * checks, and per-run qualifying data through GetQualifyingRun.
 */
using System;
using UnityEngine;

namespace QuaroLia
{
    public interface ICar
    {
        int CarIndex { get; }
        int DriverIndex { get; }
        int RaceRank { get; set; }
        int Score { get; }
        int QualifyingRank { get; set; }
        Team Team { get; }
        int TeamIndex { get; }
        float TrackDistance { get; }
        float BestQualifyingLapTime { get; }
        bool PittingThisLap { get; }
        ECarType Type { get; }
        float LapProgress { get; }
        bool FinishedRace { get; }
        bool RemovedFromTrack { get; }
        QualifyingRun GetQualifyingRun(int i);
        bool IsSafetyCar { get; }
        bool IsPlayerOrRival { get; }
        int CurrentLap { get; }
        bool Retired { get; }
    }
}
