using QuaroLia.Messages;

namespace QuaroLia
{
    /// <summary>
    /// The client's own copy of the race, run with the real simulation to predict car movement
    /// between server ticks. It has no networking, so it sends nothing to anyone.
    /// </summary>
    public class LocalPredictionRace
    {
        private readonly ServerRace m_race;

        /// <summary>
        /// Builds the race from the same object the server uses and puts the cars on the grid.
        /// </summary>
        public LocalPredictionRace(F1ServerRaceInitializationObject init)
        {
            m_race = new ServerRace(init);
            m_race.Init();
            // Without networking every notify returns early.
            m_race.ReplaceNetworking(null);
            m_race.ChangeMode(RaceMode.Race);
        }

        /// <summary>
        /// Advances the race one server tick, as the server's race mode does.
        /// </summary>
        public void UpdateTick()
        {
            m_race.m_matchRunner.SimulateRaceTick();
        }

        public RaceTickFast GetFastTick()
        {
            return m_race.GetFastTick();
        }

        /// <summary>
        /// Moves each car named by the tick (matched by index) to its position, yaw and span.
        /// </summary>
        public void ReconcileWithTick(RaceTickFast tick)
        {
            foreach (CarTickFast carTick in tick.TickUpdates)
            {
                m_race.Cars.GetCar(carTick.index).MoveTo(carTick);
            }
        }
    }
}
