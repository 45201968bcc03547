namespace QuaroLia
{
    public class MatchRunner
    {
        public MatchRunner(ServerRace race)
        {
            Simulator = new RaceSimulator(race);
        }

        public RaceSimulator Simulator { get; }

        public void UpdateTick()
        {
            throw new System.NotImplementedException("issue 4");
        }
    }
}
