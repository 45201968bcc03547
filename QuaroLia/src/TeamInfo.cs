/*
 * Groups the cars of one team with its index and team value, and tracks three qualifying readiness
 * flags for it. Score and best race rank are derived from the cars on each read, and the car type
 * is taken from the first car. ChangeToBot and ChangeToPlayer switch the type of every car. Only
 * ChangeToBot also touches the flags, setting both ready-to-start flags.
 */
using System;

using System.Linq;

public class TeamInfo
{
    // readystart states. When these are "true" it means that qualifying has not started yet
    // we wait until all teams are ready (and all humans have readied up) before proceeding to the next round countdown
    public bool m_readyToStartQualifying;
    public bool m_readyToStartQualifyingCountdown;
    // readyup states. This means that a human has readied up in round 2 of qualifying
    public bool m_qualifyingReadiedUp;

    public TeamInfo(int teamIndex, QuaroLia.Team team, QuaroLia.ICar[] cars)
    {
        // Rejecting null or empty arrays keeps Cars[0] in Type valid.
        if (cars == null || cars.Length == 0)
        {
            throw new ArgumentNullException("No cars passed into new TeamInfo for team " + team);
        }

        Index = teamIndex;
        Team = team;
        Cars = cars;

        // Only the Player team starts not ready for both stages; every other team, Rival included,
        // starts ready.
        m_readyToStartQualifying = Team != QuaroLia.Team.Player;
        m_readyToStartQualifyingCountdown = Team != QuaroLia.Team.Player;

        // Starts false only for Player and Rival, which must ready up; all other teams count as
        // readied up.
        m_qualifyingReadiedUp = !IsPlayerOrRival;
    }

    public int Index
    {
        get;
    }

    public QuaroLia.Team Team
    {
        get;
    }

    public QuaroLia.ECarType Type
    {
        get { return Cars[0].Type; }
    }

    public QuaroLia.ICar[] Cars
    {
        get;
    }

    public int Score
    {
        // Sum over the cars, e.g. scores 10 and 6 give 16.
        get { return Cars.Sum(car => car.Score); }
    }

    public int HighestRaceRank
    {
        get
        {
            if (Cars.Length == 0)
            {
				return 99;
            }
			// Smallest RaceRank among the cars, e.g. ranks 4 and 2 give 2.
			return Cars.Min(c => c.RaceRank);
        }
    }

    public bool IsPlayerOrRival
    {
        get { return Team == QuaroLia.Team.Rival || Team == QuaroLia.Team.Player; }
    }

    public string Name
    {
        get { return GetTeamName(Team); }
    }

    /// <summary>
    /// A team with no case here throws ArgumentOutOfRangeException.
    /// </summary>
    public static string GetTeamName(QuaroLia.Team team)
    {
        switch (team)
        {
            case QuaroLia.Team.Player:
                return "Player";
            case QuaroLia.Team.Rival:
                return "Rival";
            case QuaroLia.Team.Mercedes:
                return "Mercedes-AMG Petronas";
            case QuaroLia.Team.Ferrari:
                return "Ferrari";
            case QuaroLia.Team.Redbull:
                return "Red Bull Racing";
            case QuaroLia.Team.Forceindia:
                return "Racing Point";
            case QuaroLia.Team.Williams:
                return "Williams";
            case QuaroLia.Team.Renault:
                return "Renault";
            case QuaroLia.Team.Tororosso:
                return "Toro Rosso";
            case QuaroLia.Team.Haas:
                return "Haas";
            case QuaroLia.Team.Mclaren:
                return "McLaren";
            case QuaroLia.Team.Sauber:
                return "Alfa Romeo Racing";
            case QuaroLia.Team.Safety:
                return "Safety";
        }
        throw new ArgumentOutOfRangeException("team", team, "No name defined for team");
    }

    public void ChangeToBot()
    {
        foreach (var c in Cars)
        {
            // The direct cast throws InvalidCastException for an ICar that is not a ServerCar; a
            // null entry stays null and is skipped.
            QuaroLia.ServerCar car = (QuaroLia.ServerCar)c;
            if (car != null)
            {
                car.Type = QuaroLia.ECarType.AIBot;
            }
        }

        // These match the values the constructor gives non-player teams; m_qualifyingReadiedUp is
        // left as it is.
        m_readyToStartQualifying = true;
        m_readyToStartQualifyingCountdown = true;
        QuaroLia.HDebug.Log($"Changed player {Index} to bot");
    }

    /// <summary>
    /// Changes only the car types; none of the readiness flags are reset.
    /// </summary>
    public void ChangeToPlayer()
    {
        foreach (var c in Cars)
        {
            QuaroLia.ServerCar car = (QuaroLia.ServerCar)c;
            if (car != null)
            {
                car.Type = QuaroLia.ECarType.Player;
            }
        }

        QuaroLia.HDebug.Log($"Changed bot {Index} to player");
    }
}
