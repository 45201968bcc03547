using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace QuaroLia
{
    /// <summary>
    /// Holds the cars of a race in CarIndex order and groups them into teams by TeamIndex; the
    /// safety car, TeamIndex -1, is in no team.
    /// </summary>
    public class CarManager<T> : IEnumerable<T> where T : class, ICar
    {
        /// <summary>
        /// Car indices travel as bits of a 32-bit mask.
        /// </summary>
        public const int k_maxCars = 32;

        protected readonly List<T> m_cars = new List<T>();
        private TeamInfo[] m_teams = new TeamInfo[0];

        public int NumCars => m_cars.Count;

        public int NumTeams => m_teams.Length;

        public TeamInfo[] Teams => m_teams;

        /// <summary>
        /// Adds the car and returns its CarIndex.
        /// </summary>
        public int Register(T car)
        {
            if (m_cars.Count >= k_maxCars)
            {
                throw new System.ArgumentException("A race holds at most " + k_maxCars + " cars");
            }
            m_cars.Add(car);
            return m_cars.Count - 1;
        }

        public T GetCar(int carIndex)
        {
            return m_cars[carIndex];
        }

        /// <summary>
        /// Null when the team has no such driver.
        /// </summary>
        public T GetCar(int teamIndex, int driverIndex)
        {
            return m_cars.FirstOrDefault(c => c.TeamIndex == teamIndex && c.DriverIndex == driverIndex);
        }

        public TeamInfo GetTeam(int teamIndex)
        {
            return m_teams.First(t => t.Index == teamIndex);
        }

        public T[] GetTeamCars(int teamIndex)
        {
            return m_cars.Where(c => c.TeamIndex == teamIndex).ToArray();
        }

        public T GetSafetyCar()
        {
            return m_cars.FirstOrDefault(c => c.IsSafetyCar);
        }

        public T GetCarAtRaceRank(int rank)
        {
            return m_cars.FirstOrDefault(c => c.RaceRank == rank && !c.IsSafetyCar);
        }

        /// <summary>
        /// Rebuilds the teams, keeping the ready flags of the teams that already existed.
        /// </summary>
        public void SetUpTeams()
        {
            int numTeams = m_cars.Count == 0 ? 0 : m_cars.Max(c => c.TeamIndex) + 1;
            var teams = new TeamInfo[numTeams];
            for (int i = 0; i < numTeams; i++)
            {
                ICar[] cars = m_cars.Where(c => c.TeamIndex == i).OrderBy(c => c.DriverIndex).ToArray<ICar>();
                teams[i] = m_teams.FirstOrDefault(t => t.Index == i) ?? new TeamInfo(i, cars[0].Team, cars);
            }
            m_teams = teams;
        }

        /// <summary>
        /// Orders Teams by their best race rank, leading team first.
        /// </summary>
        public void UpdateTeamRankings()
        {
            m_teams = m_teams.OrderBy(t => t.HighestRaceRank).ThenBy(t => t.Index).ToArray();
        }

        /// <summary>
        /// Ranks the cars 1..n by best qualifying lap, fastest first; cars without a time go last.
        /// </summary>
        public void UpdateQualifyRanks()
        {
            int rank = 1;
            foreach (var car in m_cars.Where(c => !c.IsSafetyCar).OrderBy(c => c.BestQualifyingLapTime > 0 ? c.BestQualifyingLapTime : float.MaxValue))
            {
                car.QualifyingRank = rank++;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return m_cars.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
