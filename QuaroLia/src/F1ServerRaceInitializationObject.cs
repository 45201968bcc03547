/*
 * Bundle that a ServerRace is built from, holding match flags, track, weather, rules, car stats
 * for players, bot rivals and AI teams, boosts, liveries and matchmaking data.
 */
namespace QuaroLia
{
  public class F1ServerRaceInitializationObject
  {
    public bool LiveMatch;
    public bool AllowDebugCommands;
    public int Series;
    public TrackLayout layout;
    public Weather weather;
    public GameRules gameRules;
    public ServerTrackData TrackData;
    public CarStats[] players;
    public CarStats[] botRivals;
    public CarStats[] aiTeams;
    public BoostRaceData[][] boosts;
    public CarLiveryData[] liveries;
    public string[] secrets;
    public PlayerMatchmakingData[] PlayerMatchmakingData;
  }
}
