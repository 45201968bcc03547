/*
 * Race phases with explicit int values; None is -1 and WaitingForConnection, the last member, is
 * 6.
 */
namespace QuaroLia
{
    public enum RaceMode : int
    {
        None = -1,
        Matchmaking = 0,
        Qualifying = 1,
        QualifyingEndCountdown = 2,
        RaceCountdown = 3,
        Race = 4,
        Finished = 5,
        WaitingForConnection = 6
    }
}
