/*
 * Pairs the tyre type used on a qualifying run with its time, fixed at construction.
 */
namespace QuaroLia
{
    public struct QualifyingRun
    {
        public readonly ETyreType Tyres;
        public readonly float Time;

        public QualifyingRun(ETyreType tyres, float time)
        {
            this.Tyres = tyres;
            this.Time = time;
        }
    }
}
